/*
 * EndpointClient.Post against the endpoint.py stand-in, and against a local listener of the test's
 * own for the answers the stand-in never gives.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Pkcs;
using Xunit;

namespace RaltaLio.Tests {

    /// <summary>
    /// Shares the "Process" collection, since these tests start processes and redirect the static
    /// Log.Folder.
    /// </summary>
    [Collection("Process")]
    public class EndpointClientTests {

        [Fact]
        public void PostStampsProtocolOne() {
            string state = Path.Combine(Temp.Folder(), "endpoint.json");
            // endpoint.py keeps what it is told in the given JSON file, which the test reads back
            // afterwards.
            using (var endpoint = new Server("endpoint.py", "--state", state)) {
                var body = new JObject { ["instanceId"] = "i-0abc12345" };
                var answer = new EndpointClient(endpoint.Url).Post("customer-managed", body);
                // Post stamps protocol 1 onto the caller's own body object, and the answer must
                // carry protocol 1 as well.
                Assert.Equal(1, (int)body["protocol"]);
                Assert.Equal(1, (int)answer["protocol"]);
                // The state file maps the instance id to the last call name posted for it.
                Assert.Equal("customer-managed", (string)Json.Parse(File.ReadAllText(state))["i-0abc12345"]);
            }
        }

        [Fact]
        public void FailuresBecomeEndpointExceptions() {
            using (var endpoint = new Server("endpoint.py", "--state", Path.Combine(Temp.Folder(), "endpoint.json"))) {
                // An unknown call name comes back as an EndpointException whose Status is the HTTP
                // code, here 404.
                var e = Assert.Throws<EndpointException>(() => new EndpointClient(endpoint.Url).Post("unknown", new JObject()));
                Assert.Equal(404, e.Status);
            }
            // Nothing listens on a closed port, so no HTTP answer arrives and Status stays 0.
            var refused = Assert.Throws<EndpointException>(() =>
                new EndpointClient("http://127.0.0.1:" + UpdaterTests.ClosedPort() + "/").Post("x", new JObject()));
            Assert.Equal(0, refused.Status);

            // A 200 answer that is not JSON, and one with another protocol number, each fail with
            // their own message.
            Assert.Equal("call: unreadable answer", Answered("not json").Message);
            Assert.Equal("answer is not protocol 1", Answered("{\"protocol\":2}").Message);
        }

        /// <summary>What Post throws when a local listener answers 200 with the given text.</summary>
        static EndpointException Answered(string text) {
            // ClosedPort serves only as a free port number for this listener to take.
            int port = UpdaterTests.ClosedPort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            try {
                // Serves exactly one request in the background while Post runs on the test thread.
                var serve = Task.Run(() => {
                    var c = listener.GetContext();
                    var bytes = Encoding.UTF8.GetBytes(text);
                    c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    c.Response.Close();
                });
                var e = Assert.Throws<EndpointException>(() => new EndpointClient("http://127.0.0.1:" + port + "/").Post("call", new JObject()));
                // Waiting lets the single answer finish before the listener closes, and rethrows
                // any failure of the serving task.
                serve.Wait();
                return e;
            } finally { listener.Close(); }
        }

        [Fact]
        public void AServerOutsideThePinnedRootsIsRefused() {
            var root = Certs.Root();
            // The name appears as both a DNS and an IP SAN for the loopback address, so the
            // refusal can only come from the chain not reaching a pinned root.
            var leaf = Certs.Make("CN=127.0.0.1", Certs.Key(2), root, false, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30), "127.0.0.1", "ip:127.0.0.1");
            var pfx = new Pkcs12StoreBuilder().Build();
            pfx.SetKeyEntry("leaf", new AsymmetricKeyEntry(leaf.Key.Private), new[] { new X509CertificateEntry(leaf.Cert), new X509CertificateEntry(root.Cert) });
            var bytes = new MemoryStream();
            pfx.Save(bytes, "pw".ToCharArray(), new Org.BouncyCastle.Security.SecureRandom());
            var cert = new X509Certificate2(bytes.ToArray(), "pw");

            // Port 0 lets the system pick a free port, read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Log.Folder is static, so it is redirected to a fresh folder and restored in finally
            // for the tests that follow.
            string logs = Temp.Folder(), folder = Log.Folder;
            Log.Folder = logs;
            try {
                var serve = Task.Run(() => {
                    using (var client = listener.AcceptTcpClient())
                    using (var tls = new SslStream(client.GetStream())) {
                        // The client drops the handshake once it refuses the certificate, so the
                        // server's own exception is swallowed.
                        try { tls.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false); } catch (Exception) { }
                    }
                });
                var e = Assert.Throws<EndpointException>(() =>
                    new EndpointClient("https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/").Post("call", new JObject()));
                serve.Wait();
                Assert.Equal(0, e.Status);
                // The exception only carries status 0; the reason, no path from the test root, is
                // found in the one log file written.
                Assert.Contains("endpoint certificate refused: no path from CN=Test Root", File.ReadAllText(Directory.GetFiles(logs)[0]));
            } finally {
                Log.Folder = folder;
                listener.Stop();
            }
        }
    }
}
