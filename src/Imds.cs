/*
 * Reads and caches the instance id of the cloud machine this runs on. InstanceId is the only entry
 * point: under a lock it returns the kept id, returns null while a recent failure is still inside
 * its back-off window, or else calls Read once. Read tries the token request first and falls back
 * to a tokenless GET, both through the Send delegate. The Machine instance binds that delegate to
 * Http; any other instance can supply its own transport and clock. Once read, the id is never
 * dropped; only a failure expires.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace RaltaLio {

// This host's own EC2 instance id, read on the machine itself.
//
// THE VALUE. IMDSv2 first: PUT /latest/api/token for a token, then GET /latest/meta-data/instance-id
// carrying it. IMDSv1 is the fallback, for an instance not set to require a token: GET with no header at all.
//
// THE ADDRESS. 169.254.169.254, or the base URL in the environment variable RALTALIO_IMDS when it
// is set; never through a proxy.
//
// ERRORS. A request that fails is not retried here; a failed reading is asked again only after
// RetryAfterFailure.
public sealed class Imds : IInstanceIdentity {
    public const string BaseUrl = "http://169.254.169.254";
    public const string TokenPath = "/latest/api/token";
    public const string InstanceIdPath = "/latest/meta-data/instance-id";
    public const string TokenTtlHeader = "X-aws-ec2-metadata-token-ttl-seconds";
    public const string TokenHeader = "X-aws-ec2-metadata-token";
    public const int TimeoutMs = 2000;

    // How long a failed reading is remembered. A successful reading is a property of the machine and kept always.
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(15);

    // (method, path, headerName|null, headerValue|null) -> the response body.
    public delegate string Send(string method, string path, string header, string value);
    /// <summary>
    /// The transport: every network call in Read goes through it, so answers can be supplied
    /// without a network.
    /// </summary>
    private readonly Send send;
    /// <summary>
    /// The clock used only for the back-off; it defaults to MonotonicNow.
    /// </summary>
    private readonly Func<TimeSpan> monotonic;
    private string id;             // the value
    private TimeSpan? failedAt;    // when IMDS was last unreachable, monotonic
    /// <summary>
    /// Guards id and failedAt; InstanceId holds it for the whole reading, so concurrent callers
    /// wait for one reading instead of each sending their own requests.
    /// </summary>
    private readonly object gate = new object();

    /// <summary>
    /// send is required; a null monotonic falls back to MonotonicNow.
    /// </summary>
    public Imds(Send send, Func<TimeSpan> monotonic = null) {
        this.send = send ?? throw new ArgumentNullException("send");
        this.monotonic = monotonic ?? MonotonicNow;
    }

    /// <summary>
    /// \A and \z anchor the whole string, so unlike $ a trailing newline is not accepted; the id
    /// must be i- followed by 8 to 17 lowercase hex digits, e.g. i-0abc1234 passes while uppercase
    /// hex or an 18-digit tail fails.
    /// </summary>
    private static readonly Regex Format = new Regex(@"\Ai-[0-9a-f]{8,17}\z", RegexOptions.CultureInvariant);
    public static bool IsInstanceId(string s) { return s != null && Format.IsMatch(s); }

    // The machine, as it is: the metadata service over HTTP.
    public static readonly Imds Machine = new Imds(Http);

    // A clock that a correction of the machine's wall-clock time does not move.
    public static TimeSpan MonotonicNow() {
        // Splitting the tick count into whole seconds and a remainder keeps ticks * TicksPerSecond
        // from overflowing a long; e.g. Frequency 3,000,000 and 7,500,000 ticks give 2 s and
        // 1,500,000, then 20,000,000 + 5,000,000 = 25,000,000 ticks, 2.5 s.
        long ticks = Stopwatch.GetTimestamp(), freq = Stopwatch.Frequency;
        long seconds = ticks / freq, fraction = ticks % freq;
        return TimeSpan.FromTicks(seconds * TimeSpan.TicksPerSecond + fraction * TimeSpan.TicksPerSecond / freq);
    }

    // Null until it can be read: the caller will ask again.
    public string InstanceId() {
        lock (gate) {
            if (id != null) return id;
            TimeSpan now = monotonic();
            // A failure blocks new requests for RetryAfterFailure: after a failure at monotonic 10
            // min, a call at 20 min returns null without touching the network and a call at 25 min
            // reads again.
            if (failedAt != null && now - failedAt.Value < RetryAfterFailure) return null;
            string how;
            id = Read(out how);
            if (id != null) {
                failedAt = null;                                      // the one success
                Log.Info("this host is EC2 instance " + id + " (" + how + ")");
            } else {
                // Uses the time taken before the read, so the back-off counts from when this
                // attempt started.
                failedAt = now;
                Log.Warn("this host's EC2 instance id could not be read from the instance metadata service ("
                    + how + "): no paid certificate or paid list is accepted until it can; asking again in "
                    + RetryAfterFailure.TotalMinutes + " minutes at the earliest");
            }
            return id;
        }
    }

    private string Read(out string how) {
        string token = null;
        string tokenProblem = null;
        try {
            // Asks for a token valid for 60 seconds, which covers the single GET that follows; an
            // exception or a blank body leaves token null and the reason in tokenProblem.
            token = send("PUT", TokenPath, TokenTtlHeader, "60");
            if (string.IsNullOrWhiteSpace(token)) { tokenProblem = "empty token"; token = null; }
        } catch (Exception e) { tokenProblem = e.Message; }
        // how begins with the path taken and, for the tokenless path, the token failure's reason;
        // InstanceId puts it into the log.
        string prefix = token != null ? "IMDSv2" : "IMDSv1 (the token request failed: " + tokenProblem + ")";
        string raw;
        try {
            // Trim strips whitespace around the token before it goes into the header.
            raw = token != null ? send("GET", InstanceIdPath, TokenHeader, token.Trim())
                                : send("GET", InstanceIdPath, null, null);
        } catch (Exception e) { how = prefix + ": " + e.Message; return null; }
        // The body is trimmed before the format check, so a trailing newline does not reject a
        // good id.
        string got = raw == null ? null : raw.Trim();
        if (!IsInstanceId(got)) {
            // Anything else is logged cut to its first 40 characters plus ..., so an unexpected
            // large body does not flood the log; a null body shows as nothing.
            how = prefix + ": not an instance id: " + (got == null ? "nothing" : got.Length > 40 ? got.Substring(0, 40) + "..." : got);
            return null;
        }
        how = prefix;
        return got;
    }

    // One request to the metadata service, nothing else - no proxy consulted; a status other than 200
    // raises a WebException. ASCII is decoded: an instance id is nothing but ASCII.
    private static string Http(string method, string path, string header, string value) {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create((Environment.GetEnvironmentVariable("RALTALIO_IMDS") ?? BaseUrl) + path);
        req.Method = method;
        req.Proxy = null;                                             // never the machine's: see above
        req.Timeout = TimeoutMs;
        req.ReadWriteTimeout = TimeoutMs;
        req.AllowAutoRedirect = false;
        // Each call opens its own connection; none is kept for reuse.
        req.KeepAlive = false;
        req.UserAgent = "RaltaLio/" + typeof(Imds).Assembly.GetName().Version;
        if (header != null) req.Headers[header] = value;
        if (method == "PUT") {
            // A bodyless PUT.
            req.ServicePoint.Expect100Continue = false;
            req.ContentLength = 0;
        }
        using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) {
            // Raises for statuses GetResponse returns rather than throws for, such as a 3xx now
            // that redirects are not followed.
            if (res.StatusCode != HttpStatusCode.OK)
                throw new WebException("HTTP " + (int)res.StatusCode);
            using (StreamReader reader = new StreamReader(res.GetResponseStream(), Encoding.ASCII)) {
                char[] buf = new char[4096];
                // One ReadBlock fills up to 4096 characters or stops at end of stream, so a longer
                // body is cut at 4096; an instance id is far shorter.
                int n = reader.ReadBlock(buf, 0, buf.Length);
                return new string(buf, 0, n);
            }
        }
    }
}
} // namespace RaltaLio
