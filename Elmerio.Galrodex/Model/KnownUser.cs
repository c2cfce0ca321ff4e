/*
 * Describes a person known to the system: initials, e-mail, mobile number and name, plus flags for
 * sending and receiving each kind of message. It also holds timestamps, a password hash and the
 * expiry of temporary users. The class is both a SQLite row and a FileHelpers record.
 */
using System;
using FileHelpers;
using SQLite;

namespace Elmerio.Galrodex.Model
{
    /// <summary>
    /// Lets FileHelpers read and write users as semicolon-separated lines, one property per column
    /// in declaration order.
    /// </summary>
    [DelimitedRecord(";")]
    public class KnownUser
    {
        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public string Initials { get; set; }

        [Indexed]
        public string EMailAddress { get; set; }

        [Indexed]
        public string MobileNumber { get; set; }

        public string Name { get; set; }
        public string Surname { get; set; }
        public bool IsAllowedToSendEMail { get; set; }
        public bool IsAllowedToSendSms { get; set; }
        public bool CanReceiveEMail { get; set; }
        public bool CanReceiveSms { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        /// <summary>
        /// Left out of the delimited records, so the password hash never appears in exported or
        /// imported text.
        /// </summary>
        [FieldHidden]
        public byte[] PasswordHash { get; set; }
        public bool IsTemporary { get; set; }
        public DateTime ExpirationDate { get; set; }
    }
}
