/*
 * End-to-end tests of the monitor, which passes SMS read from a modem on as e-mail and passes mail
 * received on port 25 on as SMS. Gateway combines a ModemStandIn, a MailSink and a GalrodexRun
 * whose database is prepared with two known users and with the modem and SMTP settings.
 * DeliveryCycle is a fixture shared by MonitorTests: it runs one cycle with three SMS and three
 * mails and waits for six outcomes, and the tests only inspect the result. MonitorRuleTests build
 * a Gateway of their own for each rule they check.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Elmerio.Galrodex.Model;
using Xunit;

namespace Elmerio.Galrodex.Tests
{
    /// <summary>
    /// Galrodex against the modem and mail server stand-ins, with Alice (AB) and Carl (CD) known;
    /// the modem's SIM has the default SimPin unless pin says otherwise. Given a timeZone, both run
    /// in it.
    /// </summary>
    public sealed class Gateway : IDisposable
    {
        public ModemStandIn Modem { get; }
        public MailSink Sink { get; } = new MailSink();
        public GalrodexRun Galrodex { get; }

        /// <summary>
        /// The order matters. The modem process starts and receive fills its inbox before the
        /// program folder is copied. TZ is stored in Environment only, so it takes effect when
        /// Start is called.
        /// </summary>
        public Gateway(Action<ModemStandIn> receive, bool allowTemporaryRecipients = true, string pin = "1111", string timeZone = null)
        {
            Modem = new ModemStandIn(pin, timeZone);
            receive(Modem);
            Galrodex = new GalrodexRun((database, configuration) =>
            {
                // The modem serial port points at the link the modem script creates, and outgoing
                // mail goes to the sink's loopback port.
                configuration.ModemSerialPort = Modem.Link;
                configuration.OutgoingSmtpHostname = "127.0.0.1";
                configuration.OutgoingSmtpPort = Sink.Port;
                configuration.AllowTemporaryRecipients = allowTemporaryRecipients;
                // User AB has mobile number +31600000001 and user CD has +31600000002. Both may
                // send SMS and e-mail.
                database.Insert(new KnownUser { Initials = "AB", EMailAddress = "ab@example.com", MobileNumber = "+31600000001", Name = "Alice", Surname = "Brown", IsAllowedToSendSms = true, IsAllowedToSendEMail = true });
                database.Insert(new KnownUser { Initials = "CD", EMailAddress = "cd@example.com", MobileNumber = "+31600000002", Name = "Carl", Surname = "Dane", IsAllowedToSendSms = true, IsAllowedToSendEMail = true });
            });
            if (timeZone != null)
                Galrodex.Environment["TZ"] = timeZone;
        }

        /// <summary>
        /// Waits until count delivery attempts have an outcome.
        /// </summary>
        public void WaitForOutcomes(int count)
        {
            // An outcome is any attempt whose status is no longer InProgress. The count must equal
            // the given number, so a different total keeps the wait going until its 150 seconds
            // run out.
            Galrodex.WaitFor(() =>
            {
                using (var database = Galrodex.OpenDatabase())
                    return database.QueryDeliveryAttempt(a => a.Status != "InProgress").Count() == count;
            }, 150, count + " delivery outcomes");
        }

        public void Dispose()
        {
            Galrodex.Dispose();
            Modem.Dispose();
            Sink.Dispose();
        }
    }

    /// <summary>
    /// One monitor cycle: three SMS on the modem and three mails received on port 25. Both run west
    /// of UTC, so the modem dates its SMS with a "-" time zone, and Galrodex in a culture whose
    /// calendar is not the Gregorian one.
    /// </summary>
    public sealed class DeliveryCycle : IDisposable
    {
        /// <summary>
        /// The first two SMS come from CD's number and begin with AB's initials. The third comes
        /// from an unknown number and begins with XY.
        /// </summary>
        public Gateway Gateway { get; } = new Gateway(modem =>
        {
            modem.Receive("1", "+31600000002", "AB hello");
            modem.Receive("2", "+31600000002", "00410042002000680069"); // "AB hi" in UCS2
            modem.Receive("3", "+31699999999", "XY who is this");
        }, timeZone: "America/New_York");

        public DeliveryCycle()
        {
            // LANG is set before Start, because the process gets its environment only when it is
            // launched.
            Gateway.Galrodex.Environment["LANG"] = "th_TH.UTF-8";
            try
            {
                Gateway.Galrodex.Start(preload: ModemStandIn.Preload);
                GalrodexRun.SendMail("cd@example.com", "+31600000001@galrodex.local", "Meeting");
                GalrodexRun.SendMail("cd@example.com", "+31611111111@galrodex.local", "Lunch");
                GalrodexRun.SendMail("stranger@example.com", "+31600000001@galrodex.local", "Spam");
                // Six outcomes are expected: one for each of the three SMS and three mails.
                Gateway.WaitForOutcomes(6);
            }
            catch
            {
                // The failure is rethrown after the cleanup, so the test run still reports it.
                Gateway.Dispose(); // xunit disposes no fixture that failed, and Galrodex would keep its ports
                throw;
            }
        }

        public void Dispose()
        {
            Gateway.Dispose();
        }
    }

    public class MonitorTests : IClassFixture<DeliveryCycle>
    {
        readonly Gateway gateway;

        public MonitorTests(DeliveryCycle cycle)
        {
            gateway = cycle.Gateway;
        }

        [Fact]
        public void ReadSmsAreStoredDecodedAndDeletedFromTheModem()
        {
            // An empty inbox shows that each SMS read was deleted from the modem. The matched
            // initials are cut from the text, which leaves " hello" and " hi" with a leading
            // space. The SMS from the unknown number keeps its whole text.
            Assert.Empty(gateway.Modem.Stored);
            using (var database = gateway.Galrodex.OpenDatabase())
            {
                var sms = database.QueryIncomingSms(s => true).ToList();
                Assert.Equal(new[] { "AB", "AB", "XY" }, sms.Select(s => s.RecipientInitials));
                Assert.Equal(new[] { " hello", " hi", "XY who is this" }, sms.Select(s => s.Text));
                Assert.Equal(20, database.GetSignalStrengthEntries().First().Value);
            }
        }

        [Fact]
        public void SmsFromAKnownSenderIsMailedToTheUserWithItsInitials()
        {
            // Only the two SMS from CD's known number produce mail to AB. The SMS from the unknown
            // number fails permanently and produces none.
            Assert.Equal(2, gateway.Sink.Mails.Count);
            Assert.All(gateway.Sink.Mails, mail =>
            {
                Assert.Contains("Subject: [Galrodex] Bericht van +31600000002", mail);
                Assert.Contains("<ab@example.com>", mail);
            });
            using (var database = gateway.Galrodex.OpenDatabase())
            {
                Assert.Equal(2, database.QueryIncomingSmsWithStatus(DeliveryStatusValue.Delivered).Count());
                Assert.Equal("+31699999999", database.QueryIncomingSmsWithStatus(DeliveryStatusValue.FailedPermanently).Single().MobileNumber);
            }
        }

        [Fact]
        public void MailFromAKnownSenderIsSentAsSms()
        {
            // Each sent line is the number, a tab, then the subject followed by the sender's
            // initials. The mail to the unknown +31611111111 is still sent, because temporary
            // recipients are allowed; that leaves a temporary known user for the number. The
            // stranger's mail fails permanently.
            Assert.Equal(new[] { "+31600000001\tMeeting CD", "+31611111111\tLunch CD" }, gateway.Modem.Sent);
            using (var database = gateway.Galrodex.OpenDatabase())
            {
                Assert.Equal(new[] { "Meeting", "Lunch" }, database.QueryIncomingEMailWithStatus(DeliveryStatusValue.Delivered).Select(m => m.Subject));
                Assert.Equal("Spam", database.QueryIncomingEMailWithStatus(DeliveryStatusValue.FailedPermanently).Single().Subject);
                Assert.True(database.QueryKnownUsers(u => u.MobileNumber == "+31611111111").Single().IsTemporary);
            }
        }
    }

    public class MonitorRuleTests
    {
        [Fact]
        public void MailToAnUnknownNumberWithoutTemporaryRecipientsFailsAndIsMailedBack()
        {
            // Without temporary recipients, a mail to an unknown number fails permanently and no
            // known user is created. Nothing goes through the modem, and one failure mail goes
            // back to the sender, addressed with surname first.
            using (var gateway = new Gateway(modem => { }, allowTemporaryRecipients: false))
            {
                gateway.Galrodex.Start(preload: ModemStandIn.Preload);
                GalrodexRun.SendMail("cd@example.com", "+31622222222@galrodex.local", "Hello");
                gateway.WaitForOutcomes(1);
                gateway.Galrodex.WaitFor(() => gateway.Sink.Mails.Count == 1, 30, "the failure mail");

                using (var database = gateway.Galrodex.OpenDatabase())
                {
                    Assert.Equal("FailedPermanently", database.QueryDeliveryAttempt(a => true).Single().Status);
                    Assert.Empty(database.QueryKnownUsers(u => u.MobileNumber == "+31622222222"));
                }
                Assert.Contains("Subject: [Galrodex] Uw bericht naar +31622222222@galrodex.local werd niet afgeleverd", gateway.Sink.Mails[0]);
                Assert.Contains("To: \"Dane Carl\" <cd@example.com>", gateway.Sink.Mails[0]);
                Assert.Empty(gateway.Modem.Sent);
            }
        }

        [Fact]
        public void PausedDeliveryStoresButDeliversNothing()
        {
            using (var gateway = new Gateway(modem => modem.Receive("1", "+31600000002", "AB hello")))
            {
                // With -d the SMS is still read and deleted from the modem and the mail is still
                // stored, but no delivery attempt is made.
                gateway.Galrodex.Start("-d", ModemStandIn.Preload);
                GalrodexRun.SendMail("cd@example.com", "+31600000001@galrodex.local", "Meeting");
                gateway.Galrodex.WaitFor(() =>
                {
                    using (var database = gateway.Galrodex.OpenDatabase())
                        return gateway.Modem.Stored.Length == 0 && database.QueryIncomingSms(s => true).Count() == 1;
                }, 60, "the SMS to be read");
                // The five-second pause gives a monitor cycle time to deliver something before the
                // assertions check that nothing was delivered.
                Thread.Sleep(5000);

                using (var database = gateway.Galrodex.OpenDatabase())
                {
                    Assert.Single(database.QueryIncomingEMail(m => true));
                    Assert.Empty(database.QueryDeliveryAttempt(a => true));
                }
                Assert.Empty(gateway.Sink.Mails);
                Assert.Empty(gateway.Modem.Sent);
            }
        }

        [Fact]
        public void AFailingCycleIsLoggedAndTheNextOneRuns()
        {
            using (var gateway = new Gateway(modem => { }))
            {
                using (var database = gateway.Galrodex.OpenDatabase())
                {
                    // Two mails are stored before the start. The first has no subject, so its SMS
                    // text is just a space and CD's initials. The second subject is an encoded
                    // word in an unknown charset, which makes the cycle fail once it is reached.
                    database.Insert(new IncomingEMail { SenderAddress = "cd@example.com", RecipientAddress = "+31600000001@galrodex.local", DateReceived = DateTime.Now });
                    database.Insert(new IncomingEMail { SenderAddress = "cd@example.com", RecipientAddress = "+31600000001@galrodex.local", Subject = "=?x-unknown?B?SGFsbG8=?=", DateReceived = DateTime.Now });
                }
                Func<int> failedCycles = () =>
                {
                    lock (gateway.Galrodex.Output)
                        return Regex.Matches(gateway.Galrodex.Output.ToString(), "Monitor cycle failed").Count;
                };
                gateway.Galrodex.Start(preload: ModemStandIn.Preload);
                gateway.Galrodex.WaitFor(() => failedCycles() == 1, 60, "the cycle that fails on the unknown charset");
                Assert.Equal(new[] { "+31600000001\t CD" }, gateway.Modem.Sent);

                // Killing the modem process makes the next cycle fail as well. The web API must
                // still answer 200 afterwards.
                gateway.Modem.Unplug();
                gateway.Galrodex.WaitFor(() => failedCycles() == 2, 60, "the next cycle, without the modem");
                Assert.Equal(HttpStatusCode.OK, GalrodexRun.Web().GetAsync("/api/status").Result.StatusCode);
            }
        }

        [Fact]
        public void AWrongSimPinLeavesGalrodexServingWithoutTheMonitor()
        {
            // The modem's SIM expects 2222, not the gateway's default. Modem start-up fails, the
            // web server keeps serving, and the SMS stays in the modem's inbox.
            using (var gateway = new Gateway(modem => modem.Receive("1", "+31600000002", "AB hello"), pin: "2222"))
            {
                gateway.Galrodex.Start(preload: ModemStandIn.Preload);
                gateway.Galrodex.WaitFor(() =>
                {
                    lock (gateway.Galrodex.Output)
                        return gateway.Galrodex.Output.ToString().Contains("Failed to initialize the modem client");
                }, 30, "the failed modem start");

                Assert.Equal(HttpStatusCode.OK, GalrodexRun.Web().GetAsync("/api/status").Result.StatusCode);
                Assert.Single(gateway.Modem.Stored);
            }
        }
    }
}
