/*
 * Stores one received SMS with the sender's number, the recipient initials, the text, the time of
 * receipt and flags for server-generated and archived messages.
 */
using System;
using SQLite;

namespace Elmerio.Galrodex.Model
{
    public class IncomingSms
    {
        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// A 64-bit number kept apart from the auto-incremented Id.
        /// </summary>
        public long SmsId { get; set; }

        [Indexed]
        public string MobileNumber { get; set; }

        public string RecipientInitials { get; set; }

        [MaxLength(Int32.MaxValue)]
        public string Text { get; set; }

        public DateTime DateReceived { get; set; }

        public bool IsServerGenerated { get; set; }

        public bool Archived { get; set; }
    }
}
