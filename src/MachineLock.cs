/*
 * Runs one delegate at a time across the machine under a named global mutex, and returns its
 * result or null when the mutex is not obtained within the wait. Null is also a possible result of
 * f, so a caller can tell the two apart only when f never returns null.
 */
using System;
using System.Threading;

namespace RaltaLio
{
    /// <summary>
    /// One at a time, machine-wide, around every decision that shares staging, journals and
    /// binding. The service and a console looking at this server can both take it; whichever
    /// asks while the other holds it waits rather than changing the same binding at once.
    /// </summary>
    public static class MachineLock
    {
        public const string Name = @"Global\RaltaLio";

        public static T Run<T>(TimeSpan wait, Func<T> f) where T : class
        {
            // A new handle is opened for each call and disposed after release; the mutex named by
            // Name is what is shared.
            using (Mutex m = new Mutex(false, Name))
            {
                bool held;
                try { held = m.WaitOne(wait); }
                catch (AbandonedMutexException) { held = true; }   // a previous holder died: its decision was never made
                if (!held)
                {
                    // Someone else holds it for longer than the wait: leave the decision to them.
                    return null;
                }
                // The mutex is released even when f throws, and the exception still reaches the
                // caller.
                try { return f(); }
                finally { m.ReleaseMutex(); }
            }
        }
    }
}
