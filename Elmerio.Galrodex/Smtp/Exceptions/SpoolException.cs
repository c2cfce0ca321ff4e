/*
 * Signals a spooling failure together with the message concerned; the client processor answers it
 * with a 554 reply carrying the exception's text.
 */
using System;

namespace Elmerio.Galrodex.Smtp.Exceptions
{
    [Serializable]
    public class SpoolException : Exception
    {
        public SmtpMessage SmtpMessage { get; private set; }

        public SpoolException(string message, SmtpMessage smtpMessage)
            : base(message)
        {
            this.SmtpMessage = smtpMessage;
        }

        public SpoolException(string message, SmtpMessage smtpMessage, Exception innerException)
            : base(message, innerException)
        {
            this.SmtpMessage = smtpMessage;
        }
    }
}
