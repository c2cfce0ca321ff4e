/*
 * Tests the interactive command-line interface against a fresh database file in a temporary folder
 * of its own. The constructor seeds four SMS and four mails, some with delivery attempts. Type
 * sends command lines and /quit through redirected console streams and returns everything the
 * interface printed. Each test then searches that output for message texts, error texts or backup
 * results. Dispose closes the database before it deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Elmerio.Galrodex.Model;
using Xunit;

namespace Elmerio.Galrodex.Tests
{
    public sealed class CommandLineTests : IDisposable
    {
        /// <summary>
        /// Seed number i uses the SMS text at i and the mail subject at i + 4. Each text names the
        /// state its message is seeded in, so the list test can see from the output which messages
        /// a command printed.
        /// </summary>
        static readonly string[] Texts = { "delivered sms", "failed sms", "waiting sms", "trying sms", "delivered mail", "failed mail", "waiting mail", "trying mail" };

        readonly string folder = Path.Combine(Path.GetTempPath(), "galrodex-cli-" + Guid.NewGuid().ToString("N"));
        readonly GalrodexDatabase database;

        public CommandLineTests()
        {
            Directory.CreateDirectory(folder);
            database = new GalrodexDatabase(Path.Combine(folder, "galrodex.db"));
            // One entry per seed index gives the status and error of its attempts. Index 0 is
            // Delivered with no error, 1 is Failed with an error, 3 is FailedPermanently. Index 2
            // is null, so "waiting sms" and "waiting mail" get no attempt at all.
            var outcomes = new[] { new[] { "Delivered", null }, new[] { "Failed", "modem said no" }, null, new[] { "FailedPermanently", "gone" } };
            for (int i = 0; i < 4; i++)
            {
                var sms = new IncomingSms { MobileNumber = "+3160000000" + i, RecipientInitials = "AB", Text = Texts[i], DateReceived = DateTime.Now };
                var mail = new IncomingEMail { SenderAddress = "ab@example.com", RecipientAddress = "+3160000000" + i + "@galrodex.local", Subject = Texts[i + 4], DateReceived = DateTime.Now };
                database.Insert(sms);
                database.Insert(mail);
                if (outcomes[i] == null)
                    continue;
                // The SMS and the mail of the same index each get one attempt, with the same
                // status and error.
                database.Insert(new DeliveryAttempt { IncomingSmsId = sms.Id, Date = DateTime.Now, Status = outcomes[i][0], Error = outcomes[i][1] });
                database.Insert(new DeliveryAttempt { IncomingEMailId = mail.Id, Date = DateTime.Now, Status = outcomes[i][0], Error = outcomes[i][1] });
            }
        }

        /// <summary>
        /// Types the lines and /quit at the prompt and answers what was printed.
        /// </summary>
        string Type(params string[] lines)
        {
            var input = Console.In;
            var output = Console.Out;
            var printed = new StringWriter();
            // The /quit appended after the typed lines ends Run, so the call returns once the
            // commands have been handled.
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n/quit\n"));
            Console.SetOut(printed);
            try
            {
                new CommandLineInterface(database).Run();
            }
            finally
            {
                // Console streams are shared by the whole process. They are restored even when Run
                // throws, so later tests do not read from or print into these writers.
                Console.SetIn(input);
                Console.SetOut(output);
            }
            return printed.ToString();
        }

        [Theory]
        [InlineData("list_delivered_sms", "delivered sms")]
        [InlineData("list_delivered_emails", "delivered mail")]
        [InlineData("list_failed_sms", "failed sms\nmodem said no\n")]
        [InlineData("list_failed_emails", "failed mail\nmodem said no\n")]
        [InlineData("list_sms_queue", "waiting sms\n", "trying sms\nLast delivery attempt:", "\tFailedPermanently\tgone\n")]
        [InlineData("LIST_EMAIL_QUEUE", "waiting mail\n", "trying mail\nLast delivery attempt:", "\tFailedPermanently\tgone\n")]
        public void ListCommandsPrintTheirMessagesWithTheLastError(string command, params string[] expected)
        {
            // Normalizes line endings so expectations written with \n also match output that uses
            // \r\n.
            var printed = Type(command).Replace("\r\n", "\n");

            foreach (var part in expected)
                Assert.Contains(part, printed);
            // The output must also list exactly the seeded texts that the expected parts mention,
            // in that order. For list_sms_queue that is "waiting sms" then "trying sms", and no
            // delivered or failed SMS and no mail.
            var listed = Texts.Where(t => printed.Contains(t));
            Assert.Equal(expected.SelectMany(e => Texts.Where(e.Contains)), listed);
        }

        [Fact]
        public void BackupDatabaseWritesACopy()
        {
            var printed = Type("backup_database");

            // The backup path is read from the announcement line. The copy must have the same byte
            // length as the database file. It is deleted in finally because Dispose removes only
            // the test folder.
            var backup = Regex.Match(printed, "Backing the database to '(.+)'").Groups[1].Value;
            Assert.Contains("Backup completed", printed);
            try
            {
                Assert.Equal(new FileInfo(database.DatabasePath).Length, new FileInfo(backup).Length);
            }
            finally
            {
                File.Delete(backup);
            }
        }

        [Fact]
        public void HelperCommandsDecodeSubjectsAndEncodeGsmText()
        {
            var printed = Type("decode_email_subject", "=?UTF-8?B?SGFsbG8gV2VyZWxk?= and =?ISO-8859-1?Q?caf=E9_au_lait?=",
                "decode_email_subject", "snake_case =?UTF-8?Q?caf=C3=A9_=5F?=",
                "gsm_encode_string", "x²{ü}€ [a]");

            Assert.Contains("Result: Hallo Wereld and café au lait", printed);
            Assert.Contains("Result: snake_case café _", printed);
            Assert.Contains("Result: x2(ü)* (a)", printed);
        }

        [Fact]
        public void TheEndOfTheInputQuits()
        {
            var input = Console.In;
            Console.SetIn(new StringReader(""));
            try
            {
                // An empty reader is at end of input at once. Run must return without throwing
                // even though /quit was never typed.
                Assert.Null(Record.Exception(() => new CommandLineInterface(database).Run()));
            }
            finally
            {
                Console.SetIn(input);
            }
        }

        public void Dispose()
        {
            // The database is closed first, so its file is no longer open when the folder is
            // deleted.
            database.Close();
            Directory.Delete(folder, true);
        }
    }
}
