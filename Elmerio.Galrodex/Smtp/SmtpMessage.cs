/*
 * Holds one mail transaction as the client processor assembles it, then hands it to the spool
 * service.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;

namespace Elmerio.Galrodex.Smtp
{
    public class SmtpMessage
    {
        #region Properties

        public IPAddress ServerAddress { get; set; }

        public string ServerDomain { get; set; }

        public MailAddress SenderAddress { get; set; }

        public List<MailAddress> RecipientAddresses { get; set; }

        public List<KeyValuePair<string, string>> Headers { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Both lists start empty, so RCPT can add recipients directly.
        /// </summary>
        public SmtpMessage()
        {
            Headers = new List<KeyValuePair<string, string>>();
            RecipientAddresses = new List<MailAddress>();
        }
        #endregion
    }
}
