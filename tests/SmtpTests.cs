/*
 * Tests the SMTP server. Two sessions against a started program check the reply codes and the
 * mails stored. An in-process test stops one server and disposes another, then counts logged
 * errors to see that the accept loops have ended. A last test compiles filter plugins into the
 * copied program folder before the start and checks that their verdicts shape the replies.
 */
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

namespace Elmerio.Galrodex.Tests
{
    public class SmtpTests
    {
        [Fact]
        public void SessionStoresOneMailPerRecipient()
        {
            using (var galrodex = new GalrodexRun())
            {
                galrodex.Start();
                var answers = GalrodexRun.Smtp("EHLO client.example.com", "MAIL FROM:<ab@example.com>",
                    "RCPT TO:<+31600000001@galrodex.local>", "RCPT TO:<+31600000002@galrodex.local>", "DATA",
                    "Subject: Meeting\r\nX-Note: kept\r\n\r\nSee you at ten\r\n.", "QUIT");

                // The replies in order are: greeting 220, EHLO 250, MAIL 250, each RCPT 250, DATA
                // 354, end of data 250, QUIT 221.
                Assert.Equal(new[] { "220", "250", "250", "250", "250", "354", "250", "221" }, answers.Select(a => a.Substring(0, 3)));
                using (var database = galrodex.OpenDatabase())
                {
                    var mails = database.QueryIncomingEMail(m => true).ToList();
                    // One mail is stored for each accepted recipient, in the order the recipients
                    // were given, and both carry the same sender, domain and content.
                    Assert.Equal(new[] { "+31600000001@galrodex.local", "+31600000002@galrodex.local" }, mails.Select(m => m.RecipientAddress));
                    Assert.All(mails, m =>
                    {
                        Assert.Equal("ab@example.com", m.SenderAddress);
                        Assert.Equal("client.example.com", m.ServerDomain);
                        Assert.Equal("Meeting", m.Subject);
                        // Headers are stored as name:value lines joined by \n, without the space
                        // after the colon. The body is trimmed because it may end in a line break.
                        Assert.Equal("Subject:Meeting\nX-Note:kept", m.Headers);
                        Assert.Equal("See you at ten", m.Body.TrimEnd());
                    });
                }
            }
        }

        [Fact]
        public void SessionAnswersWrongOrderBadArgumentsAndUnknownCommands()
        {
            using (var galrodex = new GalrodexRun())
            {
                galrodex.Start();
                // A client that connects and closes before the greeting must not stop the server
                // from serving the next session.
                new TcpClient("127.0.0.1", 25).Close(); // a client that leaves before the greeting
                var answers = GalrodexRun.Smtp("MAIL FROM:<ab@example.com>", "HELO", "HELO client", "MAIL FROM: nobody",
                    "DATA", "RSET", "NOOP", "MAIL FROM:<ab@example.com>", "VRFY ab", "QUIT");

                // The replies in order: greeting 220, MAIL before HELO 503, HELO without a domain
                // 501, HELO client 250, MAIL without angle brackets 501, DATA with no recipient
                // 503, RSET 250, NOOP 250, MAIL 250, VRFY 500, QUIT 221. No mail is stored, and
                // the program still exits with code 0.
                Assert.Equal(new[] { "220", "503", "501", "250", "501", "503", "250", "250", "250", "500", "221" }, answers.Select(a => a.Substring(0, 3)));
                using (var database = galrodex.OpenDatabase())
                    Assert.Empty(database.QueryIncomingEMail(m => true));
                Assert.Equal(0, galrodex.Quit());
            }
        }
    
        [Fact]
        public void StopAndDisposeEndTheAcceptLoop()
        {
            // A memory target at level Error collects what the servers log. The configuration is
            // reset in finally so later tests do not log into it.
            var log = new NLog.Targets.MemoryTarget();
            NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(log, NLog.LogLevel.Error);
            try
            {
                var stopped = new Smtp.SmtpServer("galrodex.local", null);
                stopped.Start();
                stopped.Stop();
                var disposed = new Smtp.SmtpServer("galrodex.local", null);
                disposed.Start();
                disposed.Dispose();
                // The pause gives the loop threads time to fail repeatedly if either loop kept
                // running after Stop or Dispose.
                Thread.Sleep(1000);

                // At most the accept that each close interrupts fails; a loop left running fails again and again.
                Assert.InRange(log.Logs.Count, 0, 2);
            }
            finally
            {
                NLog.LogManager.Configuration = null;
            }
        }

        [Fact]
        public void FilterPluginsInTheProgramFolderAreApplied()
        {
            using (var galrodex = new GalrodexRun())
            {
                // The plugin is compiled into the copied folder against the copied assembly before
                // Start, so the program can find its exports when it starts.
                var plugin = new CompilerParameters(new[] { "System.ComponentModel.Composition.dll", Path.Combine(galrodex.Folder, "Elmerio.Galrodex.dll") },
                    Path.Combine(galrodex.Folder, "Filters.dll"));
                var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(plugin, @"
                    using System.ComponentModel.Composition;
                    using Elmerio.Galrodex.Smtp.Interfaces;
                    [Export(typeof(ISenderFilter))]
                    public class NoSpam : ISenderFilter
                    {
                        public bool SenderAccepted(string address) { return !address.StartsWith(""spam@""); }
                        public int Priority { get { return 1; } }
                    }
                    [Export(typeof(IRecipientFilter))]
                    public class OnlyMobiles : IRecipientFilter
                    {
                        public bool RecipientAccepted(string address) { return address.StartsWith(""+""); }
                        public int Priority { get { return 1; } }
                    }");
                Assert.Empty(compiled.Errors);
                galrodex.Start();

                var answers = GalrodexRun.Smtp("HELO client", "MAIL FROM:<spam@example.com>", "MAIL FROM:<ab@example.com>",
                    "RCPT TO:<info@galrodex.local>", "RCPT TO:<+31600000001@galrodex.local>");
                // The replies in order: greeting 220, HELO 250, the sender starting with spam@
                // 550, the other sender 250, a recipient not starting with + 550, the mobile
                // recipient 250.
                Assert.Equal(new[] { "220", "250", "550", "250", "550", "250" }, answers.Select(a => a.Substring(0, 3)));
            }
        }
    }
}
