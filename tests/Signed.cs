/*
 * Signs the tests' own answers and manifests: SHA256withRSA with a key the tests make, whose base64
 * SubjectPublicKeyInfo stands in for the built-in keys.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace RaltaLio.Tests {

    public static class Signed {
        public static readonly AsymmetricCipherKeyPair Key = Certs.NewKey();
        public static readonly AsymmetricCipherKeyPair Other = Certs.NewKey();

        /// <summary>The base64 SubjectPublicKeyInfo of a key, as the built-in key lists hold it.</summary>
        public static string Spki(AsymmetricCipherKeyPair key) {
            return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key.Public).GetDerEncoded());
        }

        public static byte[] Sign(byte[] data, AsymmetricCipherKeyPair key) {
            var s = SignerUtilities.GetSigner("SHA256WITHRSA");
            s.Init(true, key.Private);
            s.BlockUpdate(data, 0, data.Length);
            return s.GenerateSignature();
        }

        /// <summary>The envelope of a payload given as text, signed by key (Key when null).</summary>
        public static JObject Envelope(string payload, AsymmetricCipherKeyPair key = null) {
            var bytes = Encoding.UTF8.GetBytes(payload);
            return new JObject { ["payload"] = Convert.ToBase64String(bytes), ["signature"] = Convert.ToBase64String(Sign(bytes, key ?? Key)) };
        }

        public static JObject Envelope(JObject payload, AsymmetricCipherKeyPair key = null) {
            return Envelope(payload.ToString(Newtonsoft.Json.Formatting.None), key);
        }

        /// <summary>The header every signed payload carries: for this host and instance, issued now.</summary>
        public static JObject Payload(string purpose, string hostname = "fm.example.org") {
            return new JObject {
                ["purpose"] = purpose, ["protocol"] = 1, ["hostname"] = hostname,
                ["issuedAt"] = Pem.Iso(DateTime.UtcNow), ["instanceId"] = Server.InstanceId,
            };
        }

        /// <summary>
        /// A paid delivery of leaf and its chain for the request key: the leaf's key encrypted with
        /// a passphrase that only the request key opens.
        /// </summary>
        public static JObject Delivery(Issued leaf, Issued chain, AsymmetricCipherKeyPair requestKey) {
            var p = Payload(SignedAnswer.PaidDelivery);
            p["requestKeySha256"] = SignedAnswer.KeySha256(requestKey.Public).ToLowerInvariant();
            p["certificatePem"] = Pem.Encode(leaf.Cert);
            p["chainPem"] = Pem.Encode(chain.Cert);
            p["keyPem"] = Keys.LegacyEncryptedPem(leaf.Key.Private, "delivered");
            p["keyPassphraseEncrypted"] = Keys.EncryptPassphrase(requestKey.Public, "delivered");
            p["keyPassphraseEncryption"] = "RSA-OAEP-SHA256";
            p["sha1"] = Pem.Sha1(leaf.Cert);
            p["sha256"] = Pem.Sha256(leaf.Cert);
            p["notAfter"] = Pem.Iso(Pem.NotAfterUtc(leaf.Cert));
            p["idleDeadlineUtc"] = "2027-01-31T12:00:00Z";
            return p;
        }
    }
}
