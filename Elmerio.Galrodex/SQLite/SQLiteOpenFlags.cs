/*
 * Bit flags for opening a SQLite database; values combine with bitwise OR, for example ReadWrite |
 * Create gives 0x6.
 */
using System;

#pragma warning disable 1591 // Disable missing doc comment warnings

namespace SQLite
{
    [Flags]
    public enum SQLiteOpenFlags
    {
        ReadOnly = 0x00000001,
        ReadWrite = 0x00000002,
        Create = 0x00000004,

        NoMutex = 0x00008000,
        FullMutex = 0x00010000,

        SharedCache = 0x00020000,
        PrivateCache = 0x00040000,

        ProtectionComplete = 0x00100000,
        ProtectionCompleteUnlessOpen = 0x00200000,
        /// <summary>
        /// Equals the two Protection values above OR-ed together, so those three act as one choice.
        /// </summary>
        ProtectionCompleteUntilFirstUserAuthentication = 0x00300000,
        ProtectionNone = 0x00400000
    }
}
