/*
 * Stores one signal-strength reading with its time, as a SQLite row and as a semicolon-delimited
 * FileHelpers record.
 */
using System;
using FileHelpers;
using SQLite;

namespace Elmerio.Galrodex.Model
{
    [DelimitedRecord(";")]
    public class SignalStrengthEntry
    {
        [AutoIncrement]
        [PrimaryKey]
        public int Id { get; set; }

        public DateTime Date { get; set; }
        public decimal Value { get; set; }

        /// <summary>
        /// Parameterless constructor for libraries that create empty instances and fill them in.
        /// </summary>
        public SignalStrengthEntry()
        {
        }

        public SignalStrengthEntry(decimal value)
        {
            // Stamps local time, not UTC, at the moment of construction.
            Date = DateTime.Now;
            Value = value;
        }
    }
}
