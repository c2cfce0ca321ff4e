/*
 * Starts the built program in a separate mono process, run from a private copy of its output
 * folder. The constructor copies the files except database files and can fill a new database and
 * its configuration before the start. Start launches the process with redirected streams, collects
 * its output lines and blocks until the web server on port 9696 and the SMTP server on port 25
 * both answer. Static helpers speak SMTP and authenticated HTTP to those ports. WaitFor polls a
 * condition while the process lives. Dispose quits the process and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Elmerio.Galrodex.Model.Configuration;
using Xunit;

namespace Elmerio.Galrodex.Tests
{
    /// <summary>
    /// Galrodex.exe started with mono from a copy of its output folder, as a user starts it.
    /// </summary>
    public sealed class GalrodexRun : IDisposable
    {
        /// <summary>
        /// Root lies four levels above the test output folder. Configuration is the name of that
        /// folder's parent, so the tests run the program built in the same configuration as
        /// themselves.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        static readonly string ProgramFolder = Path.Combine(Root, "Galrodex", "bin", Configuration, "net48");

        Process process;

        public string Folder { get; }

        public StringBuilder Output { get; } = new StringBuilder();

        /// <summary>
        /// Variables set for the program, such as its culture (LANG) and time zone (TZ).
        /// </summary>
        public Dictionary<string, string> Environment { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Copies the program; prepare, when given, fills a new database before the start.
        /// </summary>
        public GalrodexRun(Action<GalrodexDatabase, ConfigurationEntry> prepare = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "galrodex-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(ProgramFolder, "*", SearchOption.AllDirectories))
            {
                // Files whose names begin with galrodex.db are skipped, so every run starts
                // without data left in the build output.
                if (Path.GetFileName(file).StartsWith("galrodex.db"))
                    continue;
                // The path relative to the program folder is kept, so subfolders are recreated
                // under Folder.
                var copy = Path.Combine(Folder, file.Substring(ProgramFolder.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            if (prepare != null)
            {
                // The configuration is saved before the database is disposed, so the program reads
                // the prepared settings when it starts.
                using (var database = OpenDatabase())
                {
                    var configuration = new ConfigurationManager(database);
                    prepare(database, configuration.Current);
                    configuration.SaveCurrent();
                }
            }
        }

        public GalrodexDatabase OpenDatabase()
        {
            return new GalrodexDatabase(Path.Combine(Folder, "galrodex.db"));
        }

        public void Start(string arguments = "", string preload = null)
        {
            var startInfo = new ProcessStartInfo("mono", "Galrodex.exe " + arguments)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // When preload is given, the dynamic loader loads that library into the mono process.
            if (preload != null)
                startInfo.EnvironmentVariables["LD_PRELOAD"] = preload;
            // These are applied after LD_PRELOAD, so an entry in Environment overrides it.
            foreach (var variable in Environment)
                startInfo.EnvironmentVariables[variable.Key] = variable.Value;
            process = Process.Start(startInfo);
            // Both streams raise events on other threads, so Output is locked while it is appended
            // to. Code that reads Output locks it as well.
            process.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Start returns only once Listening succeeds. It throws a TimeoutException after 30
            // seconds, or earlier if the process exits.
            WaitFor(Listening, 30, "the SMTP and web servers");
        }

        /// <summary>
        /// Any HTTP answer, whatever its status, counts for the web server, but the SMTP server
        /// must greet with 220. A refused connection surfaces as a SocketException from TcpClient
        /// or an AggregateException from the waited HTTP task, and both mean the server is not
        /// listening yet.
        /// </summary>
        static bool Listening()
        {
            try
            {
                using (var web = new HttpClient())
                    web.GetAsync("http://127.0.0.1:9696/").Wait();
                return Smtp("QUIT")[0].StartsWith("220");
            }
            catch (Exception e) when (e is SocketException || e is AggregateException)
            {
                return false;
            }
        }

        /// <summary>
        /// Types /quit and answers the exit code.
        /// </summary>
        public int Quit()
        {
            // Waits up to 30 seconds for the program to exit and kills it otherwise. The second
            // WaitForExit has no timeout and waits until the exit is complete, so ExitCode can be
            // read.
            process.StandardInput.WriteLine("/quit");
            if (!process.WaitForExit(30000))
                process.Kill();
            process.WaitForExit();
            return process.ExitCode;
        }

        public void WaitFor(Func<bool> condition, int seconds, string what)
        {
            // The condition is tested before the deadline, so one that first holds at the deadline
            // still succeeds. Between tries the loop sleeps 500 ms. It fails with all output so
            // far once the deadline passes or the process has exited. The filter matches
            // SQLiteException by type name only.
            var end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                try
                {
                    if (condition())
                        return;
                }
                catch (Exception e) when (e.GetType().Name == "SQLiteException")
                {
                    // The program holds the database for a moment; ask again.
                }
                if (DateTime.Now > end || (process != null && process.HasExited))
                    throw new TimeoutException("Waited in vain for " + what + "; Galrodex printed:\n" + Output);
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// An SMTP session on port 25: each line is sent and one answer line read for it.
        /// </summary>
        public static List<string> Smtp(params string[] lines)
        {
            // The greeting is read before anything is sent, so the list holds one answer more than
            // there are lines. A line that carries message text with embedded CRLFs and a closing
            // dot counts as one line and gets one answer.
            using (var client = new TcpClient("127.0.0.1", 25))
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var answers = new List<string> { reader.ReadLine() };
                foreach (var line in lines)
                {
                    var data = Encoding.ASCII.GetBytes(line + "\r\n");
                    stream.Write(data, 0, data.Length);
                    answers.Add(reader.ReadLine());
                }
                return answers;
            }
        }

        public static void SendMail(string from, string to, string subject)
        {
            // The message text and its end-of-data dot go in one write. Its answer is therefore
            // the last one, and it must be 250.
            var answers = Smtp("EHLO test.local", "MAIL FROM:<" + from + ">", "RCPT TO:<" + to + ">", "DATA",
                "Subject: " + subject + "\r\n\r\nBody of " + subject + "\r\n.");
            Assert.StartsWith("250", answers.Last());
        }

        public static HttpClient Web(string user = "admin@galrodex.local", string password = "Galrodex")
        {
            // The Basic credentials default to the administrator account.
            var client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9696") };
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + password)));
            return client;
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited)
                Quit();
            // Quit is called only while the process still runs. The folder is deleted afterwards
            // either way.
            Directory.Delete(Folder, true);
        }
    }
}
