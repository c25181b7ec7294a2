/*
 * Running a program: its exit code and merged output, secrets masked, a timeout killed; and the
 * quoting of its arguments.
 */
using System.Diagnostics;
using Xunit;

namespace RaltaLio.Tests {

    /// <summary>
    /// Calls sh and true, so the host needs a POSIX shell and those commands.
    /// </summary>
    public class ProcessesTests {

        [Fact]
        public void RunMergesOutputAndMasksSecrets() {
            // Stderr is merged into Output, and each listed secret is replaced by "***". An empty
            // entry in the list must not disturb masking. Exit code 3 makes Ok false.
            var r = Processes.Run("sh", new[] { "-c", "echo out s3cret; echo err >&2; exit 3" }, 10000, new[] { "s3cret", "" });
            Assert.Equal(3, r.Exit);
            Assert.False(r.Ok);
            Assert.Contains("out ***\n", r.Output);
            Assert.Contains("err\n", r.Output);
            Assert.True(Processes.Run("true", new string[0], 10000).Ok);
        }

        [Fact]
        public void ATimeoutIsKilled() {
            var watch = Stopwatch.StartNew();
            // exec replaces the shell with sleep, so killing the process stops the sleep itself.
            // The 1000 ms timeout sets TimedOut and an Exit of -1, and the 20 s bound shows Run
            // did not wait out the 30 s.
            var r = Processes.Run("sh", new[] { "-c", "echo started; exec sleep 30" }, 1000);
            Assert.True(r.TimedOut);
            Assert.Equal(-1, r.Exit);
            Assert.False(r.Ok);
            Assert.True(watch.Elapsed.TotalSeconds < 20);
        }

        /// <summary>
        /// Quote follows Windows command-line rules. Plain text is left alone, and empty or null
        /// becomes "". Backslashes are doubled only before a quote or the closing quote, and each
        /// quote gets a backslash. For example, a\"b c becomes "a\\\"b c".
        /// </summary>
        [Fact]
        public void QuoteKeepsArgumentsWhole() {
            Assert.Equal("plain", Processes.Quote("plain"));
            Assert.Equal("\"\"", Processes.Quote(""));
            Assert.Equal("\"\"", Processes.Quote(null));
            Assert.Equal("\"C:\\my dir\\\\\"", Processes.Quote("C:\\my dir\\"));
            Assert.Equal("\"a\\\"b\"", Processes.Quote("a\"b"));
            Assert.Equal("\"a\\\\\\\"b c\"", Processes.Quote("a\\\"b c"));
            Assert.Equal("\"a\\b c\"", Processes.Quote("a\\b c"));
        }
    }
}
