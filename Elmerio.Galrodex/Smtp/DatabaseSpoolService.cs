/*
 * Stores an SMTP message in the database as one IncomingEMail record per recipient address,
 * copying the message's server, sender, subject, body and headers into each record. Each insert
 * runs while holding a lock on the database object. A failure for any recipient is wrapped in a
 * SpoolException carrying the message, which stops the loop so later recipients are not spooled.
 */
using System;
using System.Linq;
using Elmerio.Galrodex.Smtp.Interfaces;
using Elmerio.Galrodex.Smtp.Exceptions;
using NLog;
using Elmerio.Galrodex.Model;

namespace Elmerio.Galrodex.Smtp
{
    public class DatabaseSpoolService : ISpoolService
    {
        private IDatabase database;
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public DatabaseSpoolService(IDatabase database)
        {
            this.database = database;
        }

        public void Spool(SmtpMessage message)
        {
            // The ternary adds the plural suffix, so a count of 1 logs "recipient" while 0 or 3
            // log "recipients".
            if(logger.IsTraceEnabled) logger.Trace("Spooling message from {0} for {1} recipient{2} with subject '{3}'", message.SenderAddress, message.RecipientAddresses.Count, (message.RecipientAddresses.Count != 1 ? "s" : ""), message.Subject);


            foreach(var recipientAddress in message.RecipientAddresses)
            {
                try
                {
                    if (logger.IsTraceEnabled) logger.Trace("Spooling message for {0}", recipientAddress.ToString());

                    // Headers are flattened to "key:value" lines joined by newline, so two headers
                    // become "A:1\nB:2".
                    var eMail = new IncomingEMail()
                    {
                        DateReceived = DateTime.Now,
                        ServerAddress = message.ServerAddress.ToString(),
                        ServerDomain = message.ServerDomain,
                        SenderAddress = message.SenderAddress.ToString(),
                        RecipientAddress = recipientAddress.ToString(),
                        Subject = message.Subject,
                        Body = message.Body,
                        Headers = string.Join("\n", message.Headers.Select(h => string.Format("{0}:{1}",h.Key, h.Value)))
                    };

                    int result = 0;

                    // Concurrent Spool calls that share this database object perform their inserts
                    // one at a time.
                    lock(database)
                    {
                        result = database.Insert<IncomingEMail>(eMail);
                    }

                    if(logger.IsTraceEnabled) logger.Trace("Message spooled, records affected: {0}, message id: {1}",result, eMail.Id);

                }
                catch(Exception e)
                {
                    throw new SpoolException("The spool service was unable to spool the message", message, e);
                }
            }
        }

    }
}
