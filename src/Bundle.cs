/*
 * Turns an endpoint answer into a Bundle only after checking it, and stores and reloads an
 * accepted bundle as JSON. The three short FromIssued overloads fill in the pinned roots and
 * answer keys they are not given and forward to the full overload. For a paid delivery, the full
 * overload first opens and checks the signed envelope. It then checks every kind for a leaf
 * certificate, more than seven days of validity and hashes that agree, and checks each kind's
 * names, key match and chain. Every refusal sets `rejected`, sometimes `detail`, and returns null,
 * and any exception becomes "unreadable: " plus its type name. ToJson and FromJson are a pair, and
 * Summary is the form without the key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;

namespace RaltaLio
{
    /// <summary>
    /// What the confirmation handed over, when validation was accepted: the private key, its
    /// certificate, and the rest of the chain.
    /// </summary>
    public sealed class Bundle
    {
        public string Kind;                          // "letsencrypt" | "wildcard" | "paid"
        public X509Certificate Certificate;
        /// <summary>
        /// Starts empty rather than null; FromIssued and FromJson both replace it with the list
        /// Pem.Certificates returns.
        /// </summary>
        public List<X509Certificate> Chain = new List<X509Certificate>();
        /// <summary>
        /// For letsencrypt this is the request key created on this server; for wildcard and paid it
        /// is the key read from the delivery.
        /// </summary>
        public AsymmetricCipherKeyPair Key;

        // Only a PAID delivery carries these. They are persisted with the bundle.
        public DateTimeOffset? IdleDeadlineUtc;
        public string AnswerKeyId;              // which pinned key signed it; null for the others

        /// <summary>
        /// Computed from Certificate on every read, not cached, so assigning a new Certificate
        /// changes it at once.
        /// </summary>
        public string Sha1 { get { return Pem.Sha1(Certificate); } }
        public DateTime NotAfterUtc { get { return Pem.NotAfterUtc(Certificate); } }

        // --- persistence ---

        public JObject ToJson()
        {
            // The private key is written as PEM through Keys.PrivateKeyPem, and FromJson reads it
            // back with a null passphrase, so the two must keep agreeing on the stored form.
            JObject o = new JObject
            {
                ["kind"] = Kind,
                ["certificatePem"] = Pem.Encode(Certificate),
                ["chainPem"] = Pem.Encode(Chain),
                ["keyPem"] = Keys.PrivateKeyPem(Key.Private),
            };
            // Optional fields are left out when null, and a missing property reads back as a null
            // string in FromJson. A deadline of 14:30 at +02:00 is written as "…T12:30:00Z", in
            // whole seconds with no fraction.
            if (IdleDeadlineUtc != null)
                o["idleDeadlineUtc"] = IdleDeadlineUtc.Value.ToUniversalTime()
                    .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            if (AnswerKeyId != null) o["answerKeyId"] = AnswerKeyId;
            return o;
        }

        /// <summary>
        /// Runs none of FromIssued's checks; it rebuilds the bundle exactly from what ToJson wrote.
        /// </summary>
        public static Bundle FromJson(JObject o)
        {
            return new Bundle
            {
                Kind = (string)o["kind"],
                Certificate = Pem.First((string)o["certificatePem"]),
                Chain = Pem.Certificates((string)o["chainPem"]),
                Key = Keys.ReadKey((string)o["keyPem"], null),
                IdleDeadlineUtc = Updater.ParseInstant((string)o["idleDeadlineUtc"]),
                AnswerKeyId = (string)o["answerKeyId"],
            };
        }

        // What may be stored and logged: what the certificate is and when it runs out, and no key.
        public JObject Summary()
        {
            // Holds only the SHA-1, the kind and the expiry, so the key never reaches the log.
            return new JObject
            {
                ["sha1"] = Sha1,
                ["kind"] = Kind,
                ["notAfter"] = Pem.Iso(NotAfterUtc),
            };
        }

        // --- building ---

        // What the endpoint hands over. The form says what it is on a plain field; what came back
        // is what the hostname, the key already created here and the three names of who issued it
        // decide between. Nothing that failed does all of that.
        public static Bundle FromIssued(JObject issued, string hostname, AsymmetricCipherKeyPair requestKey,
                                        bool staging, DateTime nowUtc, out string rejected)
        {
            // Uses the pinned roots for all three kinds, with the staging flag choosing the Let's
            // Encrypt set, no instance id and the pinned answer keys; the detail is thrown away.
            string detail;
            return FromIssued(issued, hostname, null, requestKey,
                              Roots.LetsEncrypt(staging), Roots.Wildcard, Roots.Paid, AnswerKeys.Spki,
                              nowUtc, out rejected, out detail);
        }

        // For callers that pass their own Let's Encrypt and wildcard roots; paid bundles are
        // checked against the pinned paid roots.
        public static Bundle FromIssued(JObject issued, string hostname, AsymmetricCipherKeyPair requestKey,
                                        IList<X509Certificate> letsEncryptRoots,
                                        IList<X509Certificate> wildcardRoots,
                                        DateTime nowUtc, out string rejected)
        {
            // Same as the first overload except for the two caller roots; the detail is thrown
            // away.
            string detail;
            return FromIssued(issued, hostname, null, requestKey, letsEncryptRoots, wildcardRoots, Roots.Paid, AnswerKeys.Spki,
                              nowUtc, out rejected, out detail);
        }

        public static Bundle FromIssued(JObject issued, string hostname, AsymmetricCipherKeyPair requestKey,
                                        IList<X509Certificate> letsEncryptRoots,
                                        IList<X509Certificate> wildcardRoots,
                                        IList<X509Certificate> paidRoots,
                                        DateTime nowUtc, out string rejected)
        {
            // All three root sets come from the caller, and the answer keys and the null instance
            // id are still fixed here.
            string detail;
            return FromIssued(issued, hostname, null, requestKey, letsEncryptRoots, wildcardRoots, paidRoots, AnswerKeys.Spki,
                              nowUtc, out rejected, out detail);
        }

        /// <summary>
        /// The full check, which every other overload reaches. It returns a Bundle with both outs
        /// null, or null with `rejected` set. `detail` is set only for the signature and hash
        /// mismatches that name the signed value.
        /// </summary>
        public static Bundle FromIssued(JObject issued, string hostname, string instanceId, AsymmetricCipherKeyPair requestKey,
                                        IList<X509Certificate> letsEncryptRoots,
                                        IList<X509Certificate> wildcardRoots,
                                        IList<X509Certificate> paidRoots,
                                        IEnumerable<string> answerKeys,
                                        DateTime nowUtc, out string rejected, out string detail)
        {
            // Cleared first so that a success, and every refusal that sets no detail, leaves null
            // in each.
            rejected = null;
            detail = null;
            try
            {
                string kind = (string)issued["kind"];
                JObject answer = issued;
                // Stays null for the letsencrypt and wildcard kinds, so only a paid bundle gets an
                // AnswerKeyId.
                string answers = null;
                if (kind == "paid")
                {
                    // The answer is authenticated before any of it is read as fact: a hostname from a
                    // substituted answer would be served here.
                    answer = SignedAnswer.OpenDelivery(issued["signed"], hostname, instanceId, requestKey == null ? null : requestKey.Public, answerKeys, out answers, out rejected, out detail);
                    if (answer == null) return null;    // rejected: nothing here is trusted
                }
                // For paid the fields come from the opened answer; for the other kinds `answer` is
                // the raw object itself.
                X509Certificate leaf = Pem.First((string)answer["certificatePem"]);
                List<X509Certificate> chain = Pem.Certificates((string)answer["chainPem"]);
                if (leaf == null) { rejected = "no-certificate"; return null; }
                // The endpoint issues and renews on its own schedule, so a late answer can carry a
                // certificate whose time is gone.  Installing that is a downgrade, not a repair.
                if (Pem.NotAfterUtc(leaf) <= nowUtc.AddDays(7.0)) { rejected = "expires-within-7-days"; return null; }

                string sha1 = (string)answer["sha1"];
                // An absent sha1 passes for every kind; a present one must match, ignoring case.
                if (sha1 != null && !string.Equals(sha1, Pem.Sha1(leaf), StringComparison.OrdinalIgnoreCase))
                { rejected = "sha1-mismatch"; return null; }
                // In a delivery whose signature verified, a disagreement in SHA-256 or notAfter is the
                // integrator hashing something other than the certificate that it pushed.
                if (kind == "paid")
                {
                    // Unlike sha1, sha256 is required for paid: an absent value does not equal the
                    // leaf's hash and is refused.
                    if (!string.Equals((string)answer["sha256"], Pem.Sha256(leaf), StringComparison.OrdinalIgnoreCase))
                    { rejected = "sha256-mismatch"; detail = "signed " + Clip((string)answer["sha256"]) + ", the leaf's is " + Pem.Sha256(leaf); return null; }
                    DateTimeOffset? deliveredNotAfter = Updater.ParseInstant((string)answer["notAfter"]);
                    // The signed notAfter must parse and equal the leaf's expiry to the tick; an
                    // unparseable value is refused like a different one.
                    if (deliveredNotAfter == null || deliveredNotAfter.Value.UtcDateTime != Pem.NotAfterUtc(leaf))
                    { rejected = "notafter-mismatch"; detail = "signed " + Clip((string)answer["notAfter"]) + ", the leaf's is " + Pem.Iso(Pem.NotAfterUtc(leaf)); return null; }
                }

                if (kind == "letsencrypt")
                {
                    List<string> names = Pem.DnsNames(leaf);
                    // The leaf must have exactly one DNS name, equal to the lower-cased hostname:
                    // for "Fm.Example.com" only "fm.example.com" passes, and a second name fails.
                    // A null hostname throws and ends in the outer catch.
                    if (names.Count != 1 || names[0] != hostname.ToLowerInvariant())
                    { rejected = "name"; return null; }
                    // The certificate must be for the key created on this server; without that key
                    // nothing can match.
                    if (requestKey == null || !Keys.Matches(requestKey.Public, leaf)) { rejected = "key"; return null; }
                    string reason;
                    if (!Pem.ChainsTo(leaf, chain, letsEncryptRoots, nowUtc, out reason))
                    { rejected = "chain: " + reason; return null; }
                    return new Bundle { Kind = kind, Certificate = leaf, Chain = chain, Key = requestKey };
                }

                if (kind == "wildcard")
                {
                    if (!Pem.IsNorlanorWildcard(leaf)) { rejected = "name"; return null; }
                    AsymmetricCipherKeyPair key;
                    // The key and passphrase come straight from the delivery, and any failure to
                    // read them is "key-unreadable".
                    try { key = Keys.ReadKey((string)issued["keyPem"], (string)issued["keyPassphrase"]); }
                    catch { rejected = "key-unreadable"; return null; }
                    if (!Keys.Matches(key.Public, leaf)) { rejected = "key"; return null; }
                    string reason;
                    if (!Pem.ChainsTo(leaf, chain, wildcardRoots, nowUtc, out reason))
                    { rejected = "chain: " + reason; return null; }
                    return new Bundle { Kind = kind, Certificate = leaf, Chain = chain, Key = key };
                }

                if (kind == "paid")
                {
                    // A paid certificate names the customer's own server, never the issuer's domain.
                    if (Pem.NamesNorlanor(leaf)) { rejected = "name"; return null; }
                    // Any other scheme, or none, is refused before decryption is tried.
                    if ((string)answer["keyPassphraseEncryption"] != "RSA-OAEP-SHA256")
                    { rejected = "key-encryption"; return null; }
                    string passphrase;
                    // The passphrase is decrypted with the private request key. A null requestKey
                    // throws inside this try and is also reported as "passphrase-unreadable".
                    try { passphrase = Keys.DecryptPassphrase(requestKey.Private, (string)answer["keyPassphraseEncrypted"]); }
                    catch { rejected = "passphrase-unreadable"; return null; }  // wrong key, or a ciphertext changed in transit
                    AsymmetricCipherKeyPair key;
                    try { key = Keys.ReadKey((string)answer["keyPem"], passphrase); }
                    catch { rejected = "key-unreadable"; return null; }         // wrong passphrase, or a key-pem changed in transit
                    if (!Keys.Matches(key.Public, leaf)) { rejected = "key"; return null; }
                    string reason;
                    if (!Pem.ChainsTo(leaf, chain, paidRoots, nowUtc, out reason))
                    { rejected = "chain: " + reason; return null; }
                    return new Bundle
                    {
                        Kind = kind, Certificate = leaf, Chain = chain, Key = key,
                        IdleDeadlineUtc = SignedAnswer.Instant(answer, "idleDeadlineUtc"), AnswerKeyId = answers,
                    };
                }

                // Reached for any other value of kind, including a missing one.
                rejected = "kind";
                return null;
            }
            catch (Exception e) { rejected = "unreadable: " + e.GetType().Name; return null; }
        }

        // A bounded view of a value the answer supplied: enough to compare, never enough to flood the log.
        private static string Clip(string s) { return s == null ? "nothing" : s.Length > 80 ? s.Substring(0, 80) + "..." : s; }
    }
}
