/*
 * Issued certificates accepted or refused through the FromIssued overloads that take the roots,
 * so the chain checks run against the tests' own CA.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using Xunit;

namespace RaltaLio.Tests {

    /// <summary>
    /// Each test builds a JObject payload and hands it to a Bundle.FromIssued overload, then checks
    /// either the Bundle returned or the code written to the rejected out parameter.
    /// </summary>
    public class BundleTests {

        static readonly Issued Root = Certs.Root();
        /// <summary>
        /// Signed by Root with key 1, marked as a CA and valid a year either side of now, so no
        /// test here is refused for the intermediate's own dates.
        /// </summary>
        static readonly Issued Intermediate = Certs.Make("CN=Test CA", Certs.Key(1), Root, true, DateTime.UtcNow.AddYears(-1), DateTime.UtcNow.AddYears(1));
        static readonly IList<X509Certificate> Roots = new[] { Root.Cert };
        /// <summary>
        /// FromIssued takes more than one root list: the letsencrypt calls fill the first slot with
        /// Roots and the wildcard call the second, with None, an empty list, in the other.
        /// </summary>
        static readonly IList<X509Certificate> None = new X509Certificate[0];
        /// <summary>
        /// Key 3 is the key the certificate request is made with; a letsencrypt leaf certifying
        /// another key, or a null request key, is refused as "key".
        /// </summary>
        static readonly AsymmetricCipherKeyPair RequestKey = Certs.Key(3);

        /// <summary>
        /// Only the Intermediate goes in chainPem, never the root, so each chain can only close on
        /// a root the caller passes in.
        /// </summary>
        static JObject Issued(string kind, Issued leaf) {
            return new JObject { ["kind"] = kind, ["certificatePem"] = Pem.Encode(leaf.Cert), ["chainPem"] = Pem.Encode(Intermediate.Cert) };
        }

        /// <summary>
        /// The host is passed in capitals while every leaf names it in lower case. The assert ties
        /// a refusal code to a null Bundle, so a null return from here means the bundle was
        /// accepted.
        /// </summary>
        static string LetsEncrypt(Issued leaf, AsymmetricCipherKeyPair requestKey) {
            string rejected;
            var b = Bundle.FromIssued(Issued("letsencrypt", leaf), "FM.example.org", requestKey, Roots, None, DateTime.UtcNow, out rejected);
            Assert.Equal(rejected == null, b != null);
            return rejected;
        }

        /// <summary>
        /// Wraps the payload in a signed envelope under kind "paid". Roots fills the third root
        /// slot, and the signing key's SPKI is the only answer key accepted. This overload also
        /// takes the instance id and gives a detail string beside the refusal code.
        /// </summary>
        static Bundle Paid(JObject payload, out string rejected, out string detail) {
            return Bundle.FromIssued(new JObject { ["kind"] = "paid", ["signed"] = Signed.Envelope(payload) }, "fm.example.org", Server.InstanceId,
                                     RequestKey, None, None, Roots, new[] { Signed.Spki(Signed.Key) }, DateTime.UtcNow, out rejected, out detail);
        }

        [Fact]
        public void LetsEncryptIsAcceptedForThisHostAndKey() {
            string rejected;
            var leaf = Certs.Leaf(Intermediate, "CN=fm.example.org", RequestKey, 90, "fm.example.org");
            // Acceptance with the host in capitals shows the name comparison ignores case.
            var b = Bundle.FromIssued(Issued("letsencrypt", leaf), "FM.example.org", RequestKey, Roots, None, DateTime.UtcNow, out rejected);
            Assert.Null(rejected);
            Assert.Equal("letsencrypt", b.Kind);
            Assert.Equal(leaf.Cert, b.Certificate);
            Assert.Equal(new[] { Intermediate.Cert }, b.Chain);
            // Assert.Same requires the very request-key object to become the bundle's key.
            Assert.Same(RequestKey, b.Key);
            // A letsencrypt bundle carries no answer-key id, as it comes without a signed answer.
            Assert.Null(b.AnswerKeyId);
        }

        [Fact]
        public void LetsEncryptRefusals() {
            // A leaf that names the host plus one more name is still refused as "name".
            Assert.Equal("name", LetsEncrypt(Certs.Leaf(Intermediate, "CN=fm.example.org", RequestKey, 90, "fm.example.org", "www.example.org"), RequestKey));
            Assert.Equal("key", LetsEncrypt(Certs.Leaf(Intermediate, "CN=fm.example.org", Certs.Key(2), 90, "fm.example.org"), RequestKey));
            Assert.Equal("key", LetsEncrypt(Certs.Leaf(Intermediate, "CN=fm.example.org", RequestKey, 90, "fm.example.org"), null));
            // A leaf with 6 days left falls inside the 7-day floor, while the 90-day leaves
            // elsewhere pass it.
            Assert.Equal("expires-within-7-days", LetsEncrypt(Certs.Leaf(Intermediate, "CN=fm.example.org", RequestKey, 6, "fm.example.org"), RequestKey));
            // This CA has the same subject as Intermediate but its own key and no issuer. The
            // chainPem still holds Intermediate, so the names line up but the signatures lead to
            // no trusted root.
            var stranger = Certs.Make("CN=Test CA", Certs.Key(2), null, true, DateTime.UtcNow.AddYears(-1), DateTime.UtcNow.AddYears(1));
            Assert.StartsWith("chain: no path", LetsEncrypt(Certs.Leaf(stranger, "CN=fm.example.org", RequestKey, 90, "fm.example.org"), RequestKey));
        }

        [Fact]
        public void WildcardIsAcceptedWithItsEncryptedKey() {
            var leaf = Certs.Leaf(Intermediate, "CN=*.norlanor.com", Certs.Key(2), 90, "*.norlanor.com");
            var issued = Issued("wildcard", leaf);
            // The wildcard key travels in the payload, encrypted under the passphrase given beside
            // it; no request key is passed.
            issued["keyPem"] = Keys.LegacyEncryptedPem(leaf.Key.Private, "wild");
            issued["keyPassphrase"] = "wild";
            string rejected;
            var b = Bundle.FromIssued(issued, "fm.example.org", null, None, Roots, DateTime.UtcNow, out rejected);
            Assert.Null(rejected);
            Assert.Equal(leaf.Key.Private, b.Key.Private);

            // With the wrong passphrase the key cannot be decrypted, and the code is
            // "key-unreadable" rather than "key".
            issued["keyPassphrase"] = "tame";
            Assert.Null(Bundle.FromIssued(issued, "fm.example.org", null, None, Roots, DateTime.UtcNow, out rejected));
            Assert.Equal("key-unreadable", rejected);
        }

        [Fact]
        public void PaidIsAcceptedThroughASignedDelivery() {
            // The leaf certifies key 2, not RequestKey, yet the bundle's key matches the leaf. A
            // paid bundle's key therefore reaches it through the signed delivery.
            var leaf = Certs.Leaf(Intermediate, "CN=fm.example.org", Certs.Key(2), 90, "fm.example.org");
            string rejected, detail;
            var b = Paid(Signed.Delivery(leaf, Intermediate, RequestKey), out rejected, out detail);
            Assert.Null(rejected);
            Assert.Equal("paid", b.Kind);
            Assert.Equal(leaf.Key.Private, b.Key.Private);
            Assert.Equal(new DateTimeOffset(2027, 1, 31, 12, 0, 0, TimeSpan.Zero), b.IdleDeadlineUtc);
            // AnswerKeyId identifies the pinned key that signed the answer.
            Assert.Equal(SignedAnswer.KeyId(Signed.Spki(Signed.Key)), b.AnswerKeyId);
        }

        [Fact]
        public void PaidRefusedForHashesThatDisagree() {
            var leaf = Certs.Leaf(Intermediate, "CN=fm.example.org", Certs.Key(2), 90, "fm.example.org");
            string rejected, detail;
            var payload = Signed.Delivery(leaf, Intermediate, RequestKey);
            // A hash of 64 zeros cannot match. The detail then carries the certificate's real
            // SHA-256, so a mismatch can be diagnosed.
            payload["sha256"] = new string('0', 64);
            Assert.Null(Paid(payload, out rejected, out detail));
            Assert.Equal("sha256-mismatch", rejected);
            Assert.Contains(Pem.Sha256(leaf.Cert), detail);

            payload = Signed.Delivery(leaf, Intermediate, RequestKey);
            // A notAfter only one second past the certificate's own is enough for
            // "notafter-mismatch".
            payload["notAfter"] = Pem.Iso(Pem.NotAfterUtc(leaf.Cert).AddSeconds(1));
            Assert.Null(Paid(payload, out rejected, out detail));
            Assert.Equal("notafter-mismatch", rejected);
        }

        [Fact]
        public void AnUnknownOrMissingKindIsRefused() {
            var leaf = Certs.Leaf(Intermediate, "CN=fm.example.org", RequestKey, 90, "fm.example.org");
            string rejected;
            // Both root slots are filled, so no missing root lies behind the refusal; "other" is
            // simply not a known kind.
            Assert.Null(Bundle.FromIssued(Issued("other", leaf), "fm.example.org", RequestKey, Roots, Roots, DateTime.UtcNow, out rejected));
            Assert.Equal("kind", rejected);
            var noKind = Issued("x", leaf);
            // A payload with no kind at all gets the same "kind" code as an unknown one.
            noKind.Remove("kind");
            Assert.Null(Bundle.FromIssued(noKind, "fm.example.org", RequestKey, Roots, Roots, DateTime.UtcNow, out rejected));
            Assert.Equal("kind", rejected);
        }

        [Fact]
        public void SummaryHoldsNoKey() {
            var leaf = Certs.Leaf(Intermediate, "CN=fm.example.org", RequestKey, 90, "fm.example.org");
            // Key is set on this bundle, and Summary still returns exactly sha1, kind and notAfter
            // in that order, with no key material.
            var summary = new Bundle { Kind = "letsencrypt", Certificate = leaf.Cert, Key = RequestKey }.Summary();
            Assert.Equal(new[] { "sha1", "kind", "notAfter" }, ((IDictionary<string, JToken>)summary).Keys);
            Assert.Equal(Pem.Sha1(leaf.Cert), (string)summary["sha1"]);
        }
    }
}
