/*
 * Records one try at delivering either an incoming e-mail or an incoming SMS, with its date,
 * status text, error text and an ignore flag. The two id setters make sure that no more than one
 * of the two links is nonzero.
 */
using System;
using SQLite;

namespace Elmerio.Galrodex.Model
{
    public class DeliveryAttempt
    {
        private int incomingEMailId;
        private int incomingSmsId;

        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public int IncomingEMailId
        {
            get { return incomingEMailId; }
            set
            {
                // Zero means unset, so assigning 0 always succeeds and clears the link. For
                // example, with IncomingSmsId at 5, setting IncomingEMailId to 7 throws, but
                // setting it to 0 does not.
                if (value != 0 && incomingSmsId != 0)
                {
                    throw new InvalidOperationException("Cannot assign both IncomingSmsId and IncomingEMailId");
                }
                incomingEMailId = value;
            }
        }

        [Indexed]
        public int IncomingSmsId
        {
            get { return incomingSmsId; }
            set
            {
                if (value != 0 && incomingEMailId != 0)
                {
                    throw new InvalidOperationException("Cannot assign both IncomingEMailId and IncomingSmsId");
                }
                incomingSmsId = value;
            }
        }

        public DateTime Date { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }
        public bool Ignore { get; set; }
    }
}
