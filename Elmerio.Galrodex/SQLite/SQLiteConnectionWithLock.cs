/*
 * Adds a private monitor to the SQLite connection: Lock enters it and returns a disposable whose
 * Dispose exits it, so a using block serialises access.
 */
using System;
using System.Threading;

namespace SQLite
{
    internal class SQLiteConnectionWithLock : SQLiteConnection
    {
        private readonly object _lockPoint = new object();

        public SQLiteConnectionWithLock(SQLiteConnectionString connectionString) : base(connectionString.DatabasePath, connectionString.StoreDateTimeAsTicks)
        {

        }

        public IDisposable Lock()
        {
            return new LockWrapper(_lockPoint);
        }

        private class LockWrapper : IDisposable
        {
            private object _lockPoint;

            public LockWrapper(object lockPoint)
            {
                _lockPoint = lockPoint;
                Monitor.Enter(_lockPoint);
            }

            /// <summary>
            /// Must run once, on the thread that called Lock, because Monitor.Exit throws when that
            /// thread does not hold the lock.
            /// </summary>
            public void Dispose()
            {
                Monitor.Exit(_lockPoint);
            }
        }
    }
}
