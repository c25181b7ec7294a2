/*
 * Sends JSON calls to the endpoint and turns every failure into an EndpointException. Each request
 * is stamped with protocol 1, and an answer must carry protocol 1 too. HTTP errors, transport
 * errors and unreadable JSON each become an EndpointException with its own message and status.
 * Validate runs for each request's TLS handshake and accepts the server only through Pem.ChainsTo
 * against Roots.Endpoint.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;

namespace RaltaLio
{
    public sealed class EndpointException : Exception
    {
        /// <summary>
        /// The HTTP status code, or 0 when no HTTP answer came back or the answer itself was
        /// refused.
        /// </summary>
        public readonly int Status;
        public EndpointException(string message, int status = 0, Exception inner = null) : base(message, inner)
        { Status = status; }
    }

    /// <summary>
    /// Posts JSON calls to the endpoint, and trusts its server certificate only when it chains to
    /// the pinned endpoint roots.
    /// </summary>
    public sealed class EndpointClient
    {
        readonly string baseUrl;

        public EndpointClient(string baseUrl) { this.baseUrl = baseUrl; }

        /// <summary>
        /// Sets the process-wide ServicePointManager once, before the first client is used, so
        /// every HttpWebRequest in the process is limited to TLS 1.2.
        /// </summary>
        static EndpointClient()
        {
            // Every call to the endpoint uses TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public JObject Post(string call, JObject body)
        {
            // Added to the caller's own JObject, which keeps the field after the call.
            body["protocol"] = 1;
            byte[] payload = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
            var req = (HttpWebRequest)WebRequest.Create(baseUrl + call);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Accept = "application/json";
            req.UserAgent = "RaltaLio/" + typeof(EndpointClient).Assembly.GetName().Version;
            // Sixty seconds both for getting the response and for each read or write on the
            // stream.
            req.Timeout = 60000;
            req.ReadWriteTimeout = 60000;
            // Set on this request only, leaving other requests in the process to the default
            // validation.
            req.ServerCertificateValidationCallback = Validate;
            try
            {
                using (Stream s = req.GetRequestStream()) s.Write(payload, 0, payload.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    JObject j = Json.Parse(r.ReadToEnd());
                    // A missing protocol field casts to null, which is also not 1 and is refused.
                    if ((int?)j["protocol"] != 1) throw new EndpointException("answer is not protocol 1");
                    return j;
                }
            }
            catch (WebException e) when (e.Response as HttpWebResponse != null)
            {
                // An HTTP error such as 503 becomes "call answered HTTP 503", with Status 503. The
                // error response is disposed, which frees its connection.
                using (var h = (HttpWebResponse)e.Response)
                    throw new EndpointException(call + " answered HTTP " + (int)h.StatusCode, (int)h.StatusCode, e);
            }
            catch (WebException e)
            {
                // No HTTP response at all, such as a timeout or name failure, so Status is 0 and
                // the WebException status is named.
                throw new EndpointException(call + ": " + e.Status + " " + e.Message, 0, e);
            }
            catch (IOException e)
            {
                // The connection failed while the request or the answer was being sent or read.
                throw new EndpointException(call + ": " + e.Message, 0, e);
            }
            catch (Newtonsoft.Json.JsonException e)
            {
                throw new EndpointException(call + ": unreadable answer", 0, e);
            }
        }

        // Windows' own chain checks have already run when this is called. A missing certificate or
        // a name mismatch refuses it; otherwise it must chain to the pinned endpoint roots.
        static bool Validate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // RemoteCertificateChainErrors alone does not refuse here; the pinned-root check below
            // decides.
            if ((errors & (System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable
                         | System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)) != 0) return false;
            if (certificate == null) return false;
            try
            {
                var leaf = Pem.FromDer(certificate.GetRawCertData());
                // The first Windows chain element is the leaf itself and is skipped, leaving the
                // intermediates and root as candidates.
                var rest = chain == null ? new System.Collections.Generic.List<Org.BouncyCastle.X509.X509Certificate>()
                    : chain.ChainElements.Cast<X509ChainElement>().Skip(1).Select(e => Pem.FromDer(e.Certificate.RawData)).ToList();
                string reason;
                if (Pem.ChainsTo(leaf, rest, Roots.Endpoint, DateTime.UtcNow, out reason)) return true;
                Log.Warn("endpoint certificate refused: " + reason);
                return false;
            }
            catch (Exception e) { Log.Warn("endpoint certificate unreadable: " + e.Message); return false; }
        }
    }
}
