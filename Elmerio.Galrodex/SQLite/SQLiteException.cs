/*
 * Exception carrying the SQLite result code behind a failure. Its constructor is protected, so
 * outside subclasses new instances come from the static New factory.
 */
#pragma warning disable 1591

using System;
using System.Linq.Expressions;

namespace SQLite
{
    public class SQLiteException : Exception
    {
        /// <summary>
        /// Private setter: the code is fixed once the constructor has run.
        /// </summary>
        public SQLite3.Result Result { get; private set; }

        protected SQLiteException (SQLite3.Result r, string message) : base(message)
        {
            Result = r;
        }

        public static SQLiteException New (SQLite3.Result r, string message)
        {
            return new SQLiteException (r, message);
        }
    }
}
