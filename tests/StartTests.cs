/*
 * Exercises a whole start and quit of the service, then checks two SMS helpers with fixed inputs
 * and no modem. The first test reads the captured process output and reopens the database the run
 * left behind; the other two call SmsTextParser, ATCommandFactory and ValidityScheme directly.
 */
using System;
using System.IO;
using System.Linq;
using Elmerio.Galrodex.Model;
using Elmerio.Galrodex.Sms;
using Xunit;

namespace Elmerio.Galrodex.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartCreatesTheDatabaseAndQuitBacksItUp()
        {
            using (var galrodex = new GalrodexRun())
            {
                galrodex.Start();
                // Quit answers an exit code, and the captured output is the failure message, so a
                // nonzero code shows the log.
                Assert.True(galrodex.Quit() == 0, galrodex.Output.ToString());

                // The backup name carries today's date as yyyyMMdd after the database file name.
                Assert.True(File.Exists(Path.Combine(galrodex.Folder, "galrodex.db." + DateTime.Now.ToString("yyyyMMdd") + ".backup")));
                Assert.Contains("Composed parts: 11", galrodex.Output.ToString());
                using (var database = galrodex.OpenDatabase())
                {
                    var admin = database.QueryKnownUsers(u => u.EMailAddress == "admin@galrodex.local").Single();
                    Assert.True(database.UserHasWebRole(admin, "Administrator"));
                    // Both sides are sorted, so the status rows must match the enum names as a
                    // set, in any order.
                    Assert.Equal(Enum.GetNames(typeof(DeliveryStatusValue)).OrderBy(n => n),
                        database.QueryDeliveryStatus(s => true).Select(s => s.Name).OrderBy(n => n));
                    Assert.False(database.QueryConfiguration().PauseDelivery);
                }
            }
        }

        [Fact]
        public void SmsTextParserDecodesOnlyHexInGroupsOfFour()
        {
            var parser = new SmsTextParser();

            Assert.Equal("AB hi", parser.ParseText("00410042002000680069"));
            // Text that is not hex comes back unchanged.
            Assert.Equal("AB hello", parser.ParseText("AB hello"));
            // Three characters do not make a group of four, so this text also comes back
            // unchanged.
            Assert.Equal("414", parser.ParseText("414"));
            Assert.Equal("P\n", parser.ParseText("0050000A"));
        }

        [Fact]
        public void ModemCommandsSendUcs2TextAndShortWeeksInDays()
        {
            // é is U+00E9, written as four hex digits, and the body ends with Ctrl-Z (0x1A), which
            // closes a modem text entry.
            Assert.Equal("00E9\x1A", ATCommandFactory.CreateSendMessageBodyCommand("é"));
            // These two results pin the expected encoding for one week and for five weeks.
            Assert.Equal(173, ValidityScheme.Weeks.EncodeValue(1));
            Assert.Equal(197, ValidityScheme.Weeks.EncodeValue(5));
        }
    }
}
