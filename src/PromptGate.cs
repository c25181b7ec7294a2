/*
 * Counts connections per session and records on which connection the question was last asked, so
 * Owed can tell whether to ask again. All three calls take one lock, held on the connection
 * dictionary, which also guards prompted. Entries are never removed.
 */
using System.Collections.Generic;

namespace RaltaLio {

// Per session: whether a question is still owed on the session's current connection. A question is
// asked once per connection; a new connection makes it owed again.
public sealed class PromptGate {
    private readonly Dictionary<int, int> connection = new Dictionary<int, int>();    //   the session's connection count
    private readonly Dictionary<int, int> prompted = new Dictionary<int, int>();      //   the record: the connection at which the question was last asked

    // Advances on a new connection only.
    public void Connected(int sessionId) {
        lock (connection) { connection[sessionId] = Current(sessionId) + 1; }
    }

    // The question is still owed: never asked in this session, or last asked on an earlier connection.
    public bool Owed(int sessionId) {
        lock (connection) {
            int last;
            // E.g. Connected sets the count to 1 and Owed is true; Prompted records 1 and Owed
            // becomes false; the next Connected makes it 2 and Owed is true again. A session that
            // never connected stays at 0.
            return !prompted.TryGetValue(sessionId, out last) || last < Current(sessionId);
        }
    }

    public void Prompted(int sessionId) {
        lock (connection) { prompted[sessionId] = Current(sessionId); }
    }

    private int Current(int sessionId) {
        int c; return connection.TryGetValue(sessionId, out c) ? c : 0;
    }
}
} // namespace RaltaLio
