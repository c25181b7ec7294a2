/*
 * Signed answers opened with the tests' own answer key: what each purpose accepts, and each
 * refusal with its reason.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RaltaLio.Tests {

    /// <summary>
    /// Every envelope here is signed with Signed.Key, and TestKeys holds only that key's
    /// SubjectPublicKeyInfo. A signature by Signed.Other therefore fails, and so does a check
    /// against the built-in AnswerKeys.Spki.
    /// </summary>
    public class SignedAnswerTests {

        static readonly string[] TestKeys = { Signed.Spki(Signed.Key) };
        static readonly Issued Root = Certs.Root();
        static readonly Issued Leaf = Certs.Leaf(Root, "CN=fm.example.org", Certs.Key(2), 90, "fm.example.org");
        /// <summary>
        /// The delivery's passphrase is encrypted to this key. The helper Delivery passes its
        /// public half as the request key that the answer must match.
        /// </summary>
        static readonly Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair RequestKey = Certs.Key(3);

        /// <summary>The reason OpenDelivery gives for an envelope, or null when it opens.</summary>
        static string Delivery(JToken envelope, string instanceId = Server.InstanceId, string hostname = "fm.example.org") {
            string keyId, reason, detail;
            var p = SignedAnswer.OpenDelivery(envelope, hostname, instanceId, RequestKey.Public, TestKeys, out keyId, out reason, out detail);
            // Checked on every call: a refusal comes with a detail, and an opened payload comes
            // with none.
            Assert.Equal(p == null, detail != null);
            // Null means the envelope opened; otherwise this is the short reason code that the
            // tests compare.
            return reason;
        }

        static JObject Validation(string path, string content, TimeSpan serve) {
            var p = Signed.Payload(SignedAnswer.HttpValidation);
            // serveUntil is measured from the issuedAt already in the payload, not from a second
            // reading of the clock. This lets the tests hit the limit exactly: 14 days opens,
            // while 14 days and one second is refused.
            p["serveUntil"] = Pem.Iso(Updater.ParseInstant((string)p["issuedAt"]).Value.UtcDateTime + serve);
            p["files"] = new JArray { new JObject { ["path"] = path, ["content"] = content } };
            return Signed.Envelope(p);
        }

        const string GoodPath = "/.well-known/pki-validation/0123456789ABCDEF0123456789ABCDEF.txt";
        /// <summary>
        /// The file name is 32 uppercase hex characters. The content is 64 characters followed by
        /// lines joined with CRLF.
        /// </summary>
        static readonly string GoodContent = new string('A', 64) + "\r\nsectigo.com\r\nunique1";

        [Fact]
        public void ADeliveryOpens() {
            string keyId, reason, detail;
            // The host is given in mixed case here while the payload carries it in lower case, and
            // the delivery still opens.
            var p = SignedAnswer.OpenDelivery(Signed.Envelope(Signed.Delivery(Leaf, Root, RequestKey)), "FM.Example.org", Server.InstanceId,
                                              RequestKey.Public, TestKeys, out keyId, out reason, out detail);
            Assert.Null(reason);
            Assert.Equal(Pem.Sha1(Leaf.Cert), (string)p["sha1"]);
            Assert.Equal(SignedAnswer.KeyId(TestKeys[0]), keyId);
        }

        [Fact]
        public void DeliveryRefusals() {
            var good = Signed.Delivery(Leaf, Root, RequestKey);
            Assert.Equal("signature", Delivery(Signed.Envelope(good, Signed.Other)));
            Assert.Equal("signed-payload", Delivery(null));

            string text = good.ToString(Newtonsoft.Json.Formatting.None);
            // Inserting after the opening brace gives the payload text a second "hostname" key.
            // The signature over the altered text is valid, so the refusal comes from the
            // duplicate key alone.
            Assert.Equal("signed-payload", Delivery(Signed.Envelope(text.Insert(1, "\"hostname\":\"other.example.org\","))));
            // Trailing text after the JSON object is refused even though it is signed.
            Assert.Equal("signed-payload", Delivery(Signed.Envelope(text + "{}")));
            var stringProtocol = (JObject)good.DeepClone();
            stringProtocol["protocol"] = "1";
            // Only the number 1 is accepted; the string "1" with the same value is refused.
            Assert.Equal("signed-payload", Delivery(Signed.Envelope(stringProtocol)));
            var noInstance = (JObject)good.DeepClone();
            noInstance.Remove("instanceId");
            // A payload with no instanceId at all is a malformed payload, unlike a mismatched one,
            // which is reported as "instance".
            Assert.Equal("signed-payload", Delivery(Signed.Envelope(noInstance)));

            Assert.Equal("instance", Delivery(Signed.Envelope(good), instanceId: null));
            Assert.Equal("instance", Delivery(Signed.Envelope(good), instanceId: "i-0fedcba9876543210"));
            // This delivery's passphrase is encrypted to a different key, so requestKeySha256 does
            // not match RequestKey.
            Assert.Equal("request-key", Delivery(Signed.Envelope(Signed.Delivery(Leaf, Root, Certs.Key(1)))));
            Assert.Equal("hostname", Delivery(Signed.Envelope(good), hostname: "other.example.org"));

            string keyId, reason, detail;
            // The built-in answer keys do not include the tests' key, so the tests' signature
            // cannot pass with them.
            Assert.Null(SignedAnswer.Verify(Signed.Envelope(good), SignedAnswer.PaidDelivery, AnswerKeys.Spki, out keyId, out reason, out detail));
            Assert.Equal("signature", reason);
            // The built-in list yields exactly one key id.
            Assert.Single(AnswerKeys.Ids);
        }

        [Fact]
        public void AListAndAValidationOpen() {
            string keyId, reason, detail;
            var list = Signed.Payload(SignedAnswer.PaidList);
            // The fingerprint is given in lower case.
            list["sha1"] = new JArray(Pem.Sha1(Leaf.Cert).ToLowerInvariant());
            Assert.NotNull(SignedAnswer.OpenList(Signed.Envelope(list), "fm.example.org", Server.InstanceId, TestKeys, out keyId, out reason, out detail));
            Assert.Null(reason);

            var p = SignedAnswer.OpenHttpValidation(Validation(GoodPath, GoodContent, TimeSpan.FromDays(14)), "fm.example.org", Server.InstanceId, TestKeys, out keyId, out reason, out detail);
            Assert.Equal(GoodPath, (string)p["files"][0]["path"]);
            Assert.Null(reason);
        }

        [Fact]
        public void AValidationRefusedForPathContentAndServingTime() {
            string keyId, reason, detail;
            // Each envelope differs from a good one in one point: a lowercase hex name, a ".."
            // segment, an extra line with markup, LF instead of CRLF with a different second line,
            // or a serving time one second past 14 days.
            foreach (var envelope in new[] {
                Validation(GoodPath.ToLowerInvariant(), GoodContent, TimeSpan.FromDays(1)),
                Validation("/.well-known/pki-validation/../0123456789ABCDEF0123456789ABCDEF.txt", GoodContent, TimeSpan.FromDays(1)),
                Validation(GoodPath, GoodContent + "\r\n<script>", TimeSpan.FromDays(1)),
                Validation(GoodPath, new string('A', 64) + "\nexample.com", TimeSpan.FromDays(1)),
                Validation(GoodPath, GoodContent, TimeSpan.FromDays(14).Add(TimeSpan.FromSeconds(1))),
            }) {
                Assert.Null(SignedAnswer.OpenHttpValidation(envelope, "fm.example.org", Server.InstanceId, TestKeys, out keyId, out reason, out detail));
                Assert.Equal("signed-payload", reason);
            }
        }

        [Fact]
        public void KeyIdsLeavesOutAnUnusableKey() {
            // The duplicate, the blank entry and the string that is not a usable key are all
            // dropped, leaving one id.
            Assert.Equal(new[] { SignedAnswer.KeyId(TestKeys[0]) }, SignedAnswer.KeyIds(new[] { TestKeys[0], "bm90IGEga2V5", " ", TestKeys[0] }));
            // A null list gives an empty result rather than an exception.
            Assert.Empty(SignedAnswer.KeyIds(null));
        }
    }
}
