/*
 * Flattens one received SMS with its sender's and recipient's details into a single row, readable
 * by SQLite from a query result and writable by FileHelpers as a semicolon-delimited record.
 */
using System;
using FileHelpers;
using SQLite;

namespace Elmerio.Galrodex.Model.Views
{
    [DelimitedRecord(";")]
    public class IncomingSmsWithSenderAndRecipientView
    {
        [PrimaryKey]
        public int Id { get; set; }

        public string SenderMobileNumber { get; set; }

        public string Text { get; set; }

        public DateTime DateReceived { get; set; }

        /// <summary>
        /// A boolean column, so it maps to a numeric SQLite value.
        /// </summary>
        public bool IsServerGenerated { get; set; }

        public int RecipientId { get; set; }

        public string RecipientInitials { get; set; }

        public string RecipientEMailAddress { get; set; }

        public string RecipientName { get; set; }

        public string RecipientSurname { get; set; }

        public int SenderId { get; set; }

        public string SenderEMailAddress { get; set; }

        public string SenderName { get; set; }

        public string SenderSurname { get; set; }

        /// <summary>
        /// Held as text rather than as DeliveryStatusValue.
        /// </summary>
        public string DeliveryStatus { get; set; }
    }
}
