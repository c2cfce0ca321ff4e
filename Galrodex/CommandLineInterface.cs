/*
 * Runs an interactive admin console over the Galrodex database. Run reads lines in a loop,
 * lower-cases them and hands each to ProcessCommand, which dispatches exact command words to
 * handlers. Most handlers query incoming SMS or email by delivery status and print each record as
 * a tab-separated line with an indented body. Other handlers copy the database file to a
 * timestamped backup or pass one typed line through an encoding helper. Output is green and errors
 * are red, and the colour is reset to white after every command.
 */
using System;
using NLog;
using System.Linq;
using Elmerio.Galrodex.Model;
using System.Collections.Generic;
using System.IO;
using Elmerio.Galrodex.Helpers;

namespace Elmerio.Galrodex
{
    public class CommandLineInterface
    {
        private GalrodexDatabase database;

        public CommandLineInterface(GalrodexDatabase database)
        {
            this.database = database;
        }

        public void Run()
        {
            var input = string.Empty;
            // The loop ends only after "/quit" has already gone through ProcessCommand, where it
            // matches no case and does nothing.
            while (input != "/quit")
            {
                Console.Write(":> ");
                // Input is lower-cased before matching, so "LIST_SMS_QUEUE" works too. The end of
                // the input (ReadLine answers null) counts as "/quit".
                input = (Console.ReadLine() ?? "/quit").ToLower();
                ProcessCommand(input);
            }
        }

        private void ProcessCommand(string input)
        {
            // Handlers that switch to red for an error line switch back to green. A failed backup
            // stays red until the reset to white after the switch.
            Console.ForegroundColor = ConsoleColor.Green;
            // Any other input, including an empty line or a command with extra spaces, matches no
            // case and is ignored without a message.
            switch (input)
            {
                case "backup_database":
                    BackupDatabase();
                    break;
                case "list_delivered_sms":
                    ListDeliveredSms();
                    break;
                case "list_delivered_emails":
                    ListDeliveredEMails();
                    break;
                case "list_failed_sms":
                    ListFailedSms();
                    break;
                case "list_failed_emails":
                    ListFailedEMails();
                    break;
                case "list_email_queue":
                    ListEMailQueue();
                    break;
                case "list_sms_queue":
                    ListSmsQueue();
                    break;
                case "decode_email_subject":
                    DecodeEmailSubject();
                    break;
                case "gsm_encode_string":
                    GsmEncodeString();
                    break;
            }
            Console.ForegroundColor = ConsoleColor.White;
        }

        private void BackupDatabase()
        {
            try
            {
                // ToFileTime turns the current time into a count of 100-nanosecond ticks. This
                // makes each backup name distinct unless two backups fall in the same tick. The
                // name has no directory, so the copy lands in the process's working directory.
                var backupFileName = string.Format("galrodex.db.backup-{0}", DateTime.Now.ToFileTime());
                Console.WriteLine("Backing the database to '{0}'", backupFileName);
                // File.Copy is called without overwrite, so an existing file with that name
                // throws. The catch below reports this like any other copy failure.
                File.Copy(database.DatabasePath, backupFileName);
                Console.WriteLine("Backup completed");
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Failed to backup the database: {0}", ex.Message);
            }
        }

        private void ListDeliveredSms()
        {
            // Each record prints as id, received date, mobile number and recipient initials on one
            // line, with the text indented on the next line.
            foreach (var sms in database.QueryIncomingSmsWithStatus(DeliveryStatusValue.Delivered))
            {
                Console.WriteLine("{0}\t{1}\t{2}\t{3}\n\t{4}",
                    sms.Id,
                    sms.DateReceived,
                    sms.MobileNumber,
                    sms.RecipientInitials,
                    sms.Text);
            }
        }

        private void ListDeliveredEMails()
        {
            foreach (var mail in database.QueryIncomingEMailWithStatus(DeliveryStatusValue.Delivered))
            {
                Console.WriteLine("{0}\t{1}\t{2}\t{3}\n\t{4}",
                    mail.Id,
                    mail.DateReceived,
                    mail.SenderAddress,
                    mail.RecipientAddress,
                    mail.Subject);
            }
        }

        /// <summary>
        /// Gathers every failed mail with its last attempt before printing anything. Last() needs
        /// at least one delivery attempt per failed mail and throws on an empty sequence. No catch
        /// here, so that exception leaves Run. The "last" attempt is the final element in whatever
        /// order the query returns.
        /// </summary>
        private void ListFailedEMails()
        {
            var result = new List<Tuple<IncomingEMail, DeliveryAttempt>>();

            foreach (var mail in database.QueryIncomingEMailWithStatus(DeliveryStatusValue.Failed))
            {
                var lastAttempt = database.QueryDeliveryAttemptsForIncomingEMail(mail).Last();
                result.Add(new Tuple<IncomingEMail, DeliveryAttempt>(mail, lastAttempt));
            }

            foreach (var item in result)
            {
                var mail = item.Item1;
                var lastAttempt = item.Item2;

                Console.WriteLine("{0}\t{1}\t{2}\t{3}\n\t{4}",
                    mail.Id,
                    mail.DateReceived,
                    mail.SenderAddress,
                    mail.RecipientAddress,
                    mail.Subject);
                // The error of the last attempt shows in red under its mail, then the colour goes
                // back to green for the next record.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(lastAttempt.Error);
                Console.ForegroundColor = ConsoleColor.Green;
            }
        }

        /// <summary>
        /// Same two-pass layout and same one-attempt precondition as the failed-email listing, but
        /// for SMS.
        /// </summary>
        private void ListFailedSms()
        {
            var result = new List<Tuple<IncomingSms, DeliveryAttempt>>();

            foreach (var sms in database.QueryIncomingSmsWithStatus(DeliveryStatusValue.Failed))
            {
                var lastAttempt = database.QueryDeliveryAttemptsForIncomingSms(sms).Last();
                result.Add(new Tuple<IncomingSms, DeliveryAttempt>(sms, lastAttempt));
            }

            foreach (var item in result)
            {
                var sms = item.Item1;
                var lastAttempt = item.Item2;

                Console.WriteLine("{0}\t{1}\t{2}\t{3}\n\t{4}",
                    sms.Id,
                    sms.DateReceived,
                    sms.MobileNumber,
                    sms.RecipientInitials,
                    sms.Text);
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(lastAttempt.Error);
                Console.ForegroundColor = ConsoleColor.Green;
            }
        }

        private void GsmEncodeString()
        {
            Console.Write("Enter the text to encode: ");
            var inputText = Console.ReadLine();
            Console.WriteLine("Result: {0}", GSMCharacterEncoder.ToGsmCharacters(inputText));
        }

        private void DecodeEmailSubject()
        {
            Console.Write("Enter the email subject: ");
            var input = Console.ReadLine();
            Console.WriteLine("Result: {0}", EncodedWordDecoder.Decode(input));
        }

        private void ListSmsQueue()
        {
            // The queue is every SMS whose status is neither Delivered nor Failed.
            foreach (var sms in database.QueryIncomingSmsWithoutStatus(DeliveryStatusValue.Delivered, DeliveryStatusValue.Failed))
            {
                Console.WriteLine("{0}\t{1}\t{2}\t{3}\n\t{4}",
                    sms.Id,
                    sms.DateReceived,
                    sms.MobileNumber,
                    sms.RecipientInitials,
                    sms.Text);
                    
                // LastOrDefault gives null for an SMS with no attempts yet, and then only the
                // record itself prints.
                var lastAttempt = database.QueryDeliveryAttemptsForIncomingSms(sms).LastOrDefault();
                if (lastAttempt != null)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Last delivery attempt:\t{0}\t{1}\t{2}", lastAttempt.Date, lastAttempt.Status, lastAttempt.Error);
                    Console.ForegroundColor = ConsoleColor.Green;
                }
            }
        }

        private void ListEMailQueue()
        {
            // Email counterpart of the SMS queue listing: mails not yet Delivered or Failed, each
            // with its latest attempt if one exists.
            foreach (var email in database.QueryIncomingEMailWithoutStatus(DeliveryStatusValue.Delivered, DeliveryStatusValue.Failed))
            {
                Console.WriteLine("{0}\t{1}\t{2}\t{3}\n\t{4}",
                    email.Id,
                    email.DateReceived,
                    email.SenderAddress,
                    email.RecipientAddress,
                    email.Subject);
                
                var lastAttempt = database.QueryDeliveryAttemptsForIncomingEMail(email).LastOrDefault();
                if (lastAttempt != null)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Last delivery attempt:\t{0}\t{1}\t{2}", lastAttempt.Date, lastAttempt.Status, lastAttempt.Error);
                    Console.ForegroundColor = ConsoleColor.Green;
                }
            }
        }
    }
}
