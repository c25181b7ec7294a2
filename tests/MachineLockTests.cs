/*
 * One at a time under the machine-wide lock.
 */
using System;
using System.Threading;
using Xunit;

namespace RaltaLio.Tests {

    /// <summary>
    /// Runs with the "Process" collection because the lock is shared across the machine.
    /// </summary>
    [Collection("Process")]
    public class MachineLockTests {

        /// <summary>
        /// Run returns the callback's value once it holds the lock.
        /// </summary>
        [Fact]
        public void RunHoldsTheLockForOneCallerAtATime() {
            Assert.Equal("done", MachineLock.Run(TimeSpan.FromSeconds(5), () => "done"));

            using (var held = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim()) {
                // held signals that the holder is inside the lock, and release keeps it there. So
                // the 200 ms attempt below cannot get the lock, skips its callback and returns
                // null.
                var holder = new Thread(() => MachineLock.Run(TimeSpan.FromSeconds(5), () => { held.Set(); release.Wait(); return ""; }));
                holder.Start();
                held.Wait();
                Assert.Null(MachineLock.Run(TimeSpan.FromMilliseconds(200), () => "second"));
                release.Set();
                holder.Join();
            }

            // An exception from the callback reaches the caller, and the lock is still released
            // afterwards. The check uses a new thread, so it does not rely on the throwing thread
            // being able to re-enter the lock.
            Assert.Throws<InvalidOperationException>(() => MachineLock.Run<string>(TimeSpan.FromSeconds(5), () => throw new InvalidOperationException()));
            string after = null;
            var other = new Thread(() => after = MachineLock.Run(TimeSpan.FromSeconds(5), () => "free"));
            other.Start();
            other.Join();
            Assert.Equal("free", after);
        }
    }
}
