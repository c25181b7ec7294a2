/*
 * HTTP.sys bindings through the netsh stand-in.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace RaltaLio.Tests {

    /// <summary>
    /// The "Process" collection makes xUnit run these tests one after another with the other
    /// classes in that collection, because they change process-wide state through Env and the
    /// service, registry and store fixtures.
    /// </summary>
    [Collection("Process")]
    public class HttpSysTests {

        const string AppId = "{4dc3e181-e14b-4a21-b022-59fc669b0914}";

        /// <summary>
        /// Rebind writes through the stubbed tools and Read parses them back into a dictionary
        /// keyed by IpPort. A hash given as "BB22" reads back as "bb22", so hashes are lower-cased.
        /// A binding written without a Store reads back with "My".
        /// </summary>
        [Fact]
        public void ReadAndRebindTheBindings() {
            using (Env.Stubs()) {
                Assert.True(HttpSys.Rebind(new HttpSys.Binding { IpPort = "0.0.0.0:443", Hash = "aa11", AppId = AppId }));
                Assert.True(HttpSys.Rebind(new HttpSys.Binding { IpPort = "0.0.0.0:16000", Hash = "BB22", AppId = AppId, Store = "WebHosting" }));
                var read = HttpSys.Read();
                Assert.Equal(new[] { "0.0.0.0:16000", "0.0.0.0:443" }, read.Keys.OrderBy(k => k).ToArray());
                Assert.Equal("bb22", read["0.0.0.0:16000"].Hash);
                Assert.Equal("WebHosting", read["0.0.0.0:16000"].Store);
                Assert.Equal("My", read["0.0.0.0:443"].Store);

                // A Binding returned by Read can be edited and passed back to Rebind. Rebinding
                // the same IpPort with a new hash replaces that entry, and Read still returns a
                // single binding for it.
                var b = read["0.0.0.0:443"];
                b.Hash = "cc33";
                Assert.True(HttpSys.Rebind(b));
                Assert.Equal("cc33", HttpSys.Read()["0.0.0.0:443"].Hash);
            }
        }

        /// <summary>
        /// Parse keeps only "IP:port" sections. The "Hostname:port" section is dropped, so three
        /// sections give a Count of 2. A store shown as "(null)" is kept as that literal text, not
        /// turned into null or "My".
        /// </summary>
        [Fact]
        public void ParseReadsEachBinding() {
            string text = "\r\nSSL Certificate bindings:\r\n-------------------------\r\n\r\n" +
                "    IP:port                      : 0.0.0.0:443\r\n    Certificate Hash             : AB12\r\n" +
                "    Application ID               : " + AppId + "\r\n    Certificate Store Name       : My\r\n\r\n" +
                "    IP:port                      : [::]:16000\r\n    Certificate Hash             : cd34\r\n" +
                "    Application ID               : " + AppId + "\r\n    Certificate Store Name       : (null)\r\n\r\n" +
                "    Hostname:port                : fm.example.org:443\r\n    Certificate Hash             : ef56\r\n" +
                "    Application ID               : " + AppId + "\r\n    Certificate Store Name       : WebHosting\r\n";
            // Each section's fields must stay with their own IpPort even when another section
            // follows directly, which the hash check below depends on.
            var b = HttpSys.Parse(text);
            Assert.Equal(2, b.Count);
            Assert.Equal("ab12", b["0.0.0.0:443"].Hash);
            Assert.Equal(AppId, b["0.0.0.0:443"].AppId);
            Assert.Equal("My", b["0.0.0.0:443"].Store);
            Assert.Equal("[::]:16000", b["[::]:16000"].IpPort);
            Assert.Equal("cd34", b["[::]:16000"].Hash);              // not the SNI binding's after it
            Assert.Equal("(null)", b["[::]:16000"].Store);
        }

        /// <summary>
        /// NotAfterUtc finds a certificate by lower-case thumbprint in the LocalMachine "My" store.
        /// The test needs write access to that store, and the finally block removes the certificate
        /// even when an assertion fails.
        /// </summary>
        [Fact]
        public void NotAfterUtcOfAStoredCertificate() {
            var notAfter = new DateTime(2028, 2, 3, 4, 5, 6, DateTimeKind.Utc);
            // The generated certificate is turned into DER and loaded as an X509Certificate2 so it
            // can be added to the platform store; its NotAfter is the exact UTC value the lookup
            // must return.
            var cert = new X509Certificate2(Certs.Make("CN=fm.example.org", Certs.Key(2), null, false, DateTime.UtcNow.AddDays(-1), notAfter).Cert.GetEncoded());
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            try {
                Assert.Equal(notAfter, HttpSys.NotAfterUtc(cert.Thumbprint.ToLowerInvariant()));
                Assert.Null(HttpSys.NotAfterUtc(new string('0', 40)));
                Assert.Null(HttpSys.NotAfterUtc(""));
            } finally {
                store.Remove(cert);
                store.Close();
            }
        }
    }
}
