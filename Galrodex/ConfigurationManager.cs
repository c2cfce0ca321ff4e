/*
 * Keeps the one configuration entry read from the database in Current. Construction calls Reload,
 * which loads the stored entry. If the database has none, Reload builds defaults and inserts them,
 * keeping the id Insert returns. SaveCurrent writes whatever Current holds back through Update.
 */
using Elmerio.Galrodex.Model;
using Elmerio.Galrodex.Model.Configuration;
using NLog;
using System;

namespace Elmerio.Galrodex
{
    public class ConfigurationManager
    {
        private IDatabase database;

        public ConfigurationEntry Current { get; set; }

        private static Logger logger = LogManager.GetCurrentClassLogger();

        public ConfigurationManager(IDatabase database)
        {
            this.database = database;
            Reload();
        }

        public void Reload()
        {
            // Reload replaces Current outright, so edits made to Current and not saved are lost.
            Current = database.QueryConfiguration();
            if (Current == null)
            {
                if (logger.IsTraceEnabled) { logger.Trace("No configuration found, creating default"); }

                Current = CreateDefaultConfiguration();

                // The inserted entry takes the id that Insert returns, so a later Update has the
                // id of the stored row.
                Current.Id = database.Insert(Current);
            }
        }

        public void SaveCurrent()
        {
            // Reload never leaves Current null, but Current has a public setter. This check
            // catches a caller that set it to null.
            if (Current == null)
                throw new InvalidOperationException("No configuration has been created yet");

            database.Update(Current);
        }

        private ConfigurationEntry CreateDefaultConfiguration()
        {
            return new ConfigurationEntry()
            {
                Domain = "galrodex.local",
                SendMailRetryCount = 5,
                SendSmsRetryCount = 5,
                ModemSerialPort = "/dev/ttyUSB0",
                ModemBaudRate = 115200,
                SimPin = "1111",
                OutgoingSmtpHostname = "smtp.googlemail.com",
                OutgoingSmtpPort = 465,
                OutgoingSmtpUsername = "",
                AllowTemporaryRecipients = true,
                TemporaryRecipientExistenseDuration = 24,
                IncomingSmsValidityPeriod = 1,
                IncomingEMailValidityPeriod = 1,
                WebServerFileCacheMaxSize = 1048576,
            };
        }
    }
}
