/*
 * Flattens one received e-mail with its sender's and recipient's details into a single row, which
 * SQLite can map from a query result and FileHelpers can write as a semicolon-delimited record.
 */
using System;
using FileHelpers;
using SQLite;

namespace Elmerio.Galrodex.Model.Views
{
    [DelimitedRecord(";")]
    public class IncomingEMailWithSenderAndRecipientView
    {
        /// <summary>
        /// Marked as primary key, so the SQLite mapping treats Id as the row's key.
        /// </summary>
        [PrimaryKey]
        public int Id { get; set; }

        public string ServerDomain { get; set; }

        public string ServerAddress { get; set; }

        public DateTime DateReceived { get; set; }

        public int SenderId { get; set; }

        public string SenderEMailAddress { get; set; }

        public string SenderName { get; set; }

        public string SenderSurname { get; set; }

        public int RecipientId { get; set; }

        public string RecipientInitials { get; set; }

        public string RecipientAddress { get; set; }

        public string RecipientMobileNumber { get; set; }

        public string RecipientEMailAddress { get; set; }

        public string RecipientName { get; set; }

        public string RecipientSurname { get; set; }

        public string Headers { get; set; }

        public string Subject { get; set; }

        /// <summary>
        /// Held as text rather than as DeliveryStatusValue.
        /// </summary>
        public string DeliveryStatus { get; set; }
    }
}
