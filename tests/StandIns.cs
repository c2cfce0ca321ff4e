/*
 * Test helpers that play the outside world for the monitor. ModemStandIn runs the Python modem
 * script from stubs/ with a link path, a working folder and a PIN. SMS to be received are files in
 * the folder's inbox, and SMS it sends are read back from sent.txt. MailSink is a small SMTP
 * server on a free loopback port. It answers every command except DATA and QUIT with 250 and keeps
 * the text of each mail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Elmerio.Galrodex.Tests
{
    /// <summary>
    /// The GSM modem stand-in of stubs/, on a pseudo-terminal in a folder of its own, its SIM locked
    /// with pin; its clock in timeZone (a TZ value) when given.
    /// </summary>
    public sealed class ModemStandIn : IDisposable
    {
        /// <summary>
        /// GalrodexRun.Start passes this library from the test output folder as LD_PRELOAD.
        /// </summary>
        public static readonly string Preload = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ptyserial.so");

        readonly Process process;

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "modem-" + Guid.NewGuid().ToString("N"));

        public string Link => Path.Combine(Folder, "tty");

        string Inbox => Path.Combine(Folder, "inbox");

        public ModemStandIn(string pin, string timeZone = null)
        {
            // The inbox exists before the script starts. The constructor then waits up to 50 × 100
            // ms for the link, and returns even if the link never appears.
            Directory.CreateDirectory(Inbox);
            var script = Path.Combine(GalrodexRun.Root, "stubs", "gsm_modem.py");
            var startInfo = new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" \"{2}\" --pin {3}", script, Link, Folder, pin)) { UseShellExecute = false };
            if (timeZone != null)
                startInfo.EnvironmentVariables["TZ"] = timeZone;
            process = Process.Start(startInfo);
            for (int i = 0; i < 50 && !File.Exists(Link); i++)
                Thread.Sleep(100);
        }

        public void Receive(string name, string number, string text)
        {
            // One file per SMS, holding the number line and then the text line. Reusing a name
            // overwrites the earlier file.
            File.WriteAllText(Path.Combine(Inbox, name + ".sms"), number + "\n" + text + "\n");
        }

        /// <summary>
        /// Lists the SMS files still in the inbox.
        /// </summary>
        public string[] Stored => Directory.GetFiles(Inbox);

        public string[] Sent
        {
            get
            {
                var sent = Path.Combine(Folder, "sent.txt");
                // Empty until the script has created sent.txt.
                return File.Exists(sent) ? File.ReadAllLines(sent) : new string[0];
            }
        }

        /// <summary>
        /// Ends the stand-in, as if the modem were unplugged.
        /// </summary>
        public void Unplug()
        {
            // The process is killed only if it still runs, and WaitForExit follows either way.
            // That ensures the process is gone before Dispose deletes its folder.
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }

        public void Dispose()
        {
            Unplug();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// The outgoing SMTP server: accepts every mail on a loopback port and keeps its text.
    /// </summary>
    public sealed class MailSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port. Port reads the chosen number from the
        /// listener.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public List<string> Mails { get; } = new List<string>();

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public MailSink()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    // Sessions run one at a time on this thread. Dispose stops the listener, which
                    // makes this call throw and ends the thread.
                    client = listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return; // stopped
                }
                using (client)
                {
                    try
                    {
                        Converse(new StreamReader(client.GetStream(), Encoding.ASCII),
                            new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true });
                    }
                    catch (IOException)
                    {
                        // The client went away.
                    }
                }
            }
        }

        void Converse(StreamReader reader, StreamWriter writer)
        {
            writer.WriteLine("220 sink");
            string line;
            // A session ends at QUIT, answered with 221, or when the connection closes.
            while ((line = reader.ReadLine()) != null && !line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
            {
                if (!line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                {
                    writer.WriteLine("250 OK");
                    continue;
                }
                writer.WriteLine("354 go ahead");
                var mail = new StringBuilder();
                // The lines up to a lone "." form the mail, without the dot. Mails is locked
                // because tests read it from other threads.
                while ((line = reader.ReadLine()) != null && line != ".")
                    mail.AppendLine(line);
                lock (Mails)
                    Mails.Add(mail.ToString());
                writer.WriteLine("250 OK");
            }
            writer.WriteLine("221 bye");
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
