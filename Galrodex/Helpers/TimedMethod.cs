/*
 * Runs a parameterless delegate on a new thread and waits up to timeout milliseconds for it. The
 * result tells whether the delegate had finished without throwing by the time the wait ended. If
 * the wait runs out, Abort is requested on the worker thread.
 */
using NLog;
using System;
using System.Threading;

namespace Elmerio.Galrodex.Helpers
{
    public static class TimedMethod
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static bool ExecuteWithTimeout(Delegate method, int timeout)
        {
            var waitHandle = new ManualResetEvent(false);
            bool success = false;
            Thread t = new Thread(new ThreadStart(() =>
            {
                try
                {
                    // Invoked with no arguments, so the delegate must take no parameters. A throw
                    // is logged at trace level only and leaves success false.
                    method.Method.Invoke(method.Target, null);
                    success = true;
                }
                catch(Exception e)
                {
                    if (logger.IsTraceEnabled)
                    {
                        logger.Trace("Timed method exception: {0}", e.Message);
                    }
                }
                finally
                {
                    // Also set when the delegate threw, so the caller does not wait out the timeout.
                    waitHandle.Set();
                }
            }));
            t.Start();

            if(!waitHandle.WaitOne(timeout))
            {
                logger.Trace("Aborting the timed method");
                // The return value after a timeout is whatever success held at that moment,
                // normally false.
                t.Abort();
            }

            return success;
        }
    }
}
