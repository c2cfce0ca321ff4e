/*
 * Stores one received e-mail: sender and recipient addresses, the domain and address of the
 * server, subject, body, the raw header text, the time of receipt and an archived flag. Only the
 * sender address is indexed, so lookups by sender are the fast path.
 */
using System;
using SQLite;

namespace Elmerio.Galrodex.Model
{
    public class IncomingEMail
    {
        [AutoIncrement]
        [PrimaryKey]
        public int Id { get; set; }

        [MaxLength(512)]
        [Indexed]
        public string SenderAddress { get; set; }

        [MaxLength(512)]
        public string RecipientAddress { get; set; }

        [MaxLength(255)]
        public string ServerDomain { get; set; }

        [MaxLength(255)]
        public string ServerAddress { get; set; }

        [MaxLength(2048)]
        public string Subject { get; set; }

        /// <summary>
        /// Int32.MaxValue as the length marks the body, and the headers below, as effectively
        /// unbounded text.
        /// </summary>
        [MaxLength(Int32.MaxValue)]
        public string Body { get; set; }

        [MaxLength(Int32.MaxValue)]
        public string Headers { get; set; }

        public DateTime DateReceived { get; set; }

        public bool Archived { get; set; }
    }
}
