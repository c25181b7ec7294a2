/*
 * A question owed once per connection of a session.
 */
using Xunit;

namespace RaltaLio.Tests {

    public class PromptGateTests {

        /// <summary>
        /// Connected makes a session owed again after Prompted. Prompted clears only its own
        /// session, so another session id is still owed.
        /// </summary>
        [Fact]
        public void OwedOncePerConnection() {
            var gate = new PromptGate();
            gate.Connected(7);
            Assert.True(gate.Owed(7));
            gate.Prompted(7);
            Assert.False(gate.Owed(7));
            gate.Connected(7);
            Assert.True(gate.Owed(7));
            Assert.True(gate.Owed(8));          // another session is owed its own
        }

        /// <summary>
        /// A session that never connected starts out owed. Prompted works without an earlier
        /// Connected.
        /// </summary>
        [Fact]
        public void ASessionThatNeverConnected() {
            var gate = new PromptGate();
            Assert.True(gate.Owed(3));
            gate.Prompted(3);
            Assert.False(gate.Owed(3));
            gate.Connected(3);
            Assert.True(gate.Owed(3));
        }
    }
}
