/*
 * Opens the three kinds of signed answer from the certificate service. Each one arrives as a JSON
 * envelope holding a base64 payload and a base64 signature. Verify decodes both within size caps
 * and accepts the payload only when one built-in RSA key verifies it. It then parses the payload
 * strictly and checks the header and purpose-specific fields through Malformed. The three Open
 * methods call Verify with their purpose, then require the signed instance id and hostname to
 * match this host, and for deliveries the request-key hash as well. Failure gives a null payload
 * with a short reason code and a readable detail, and keyId is set only on success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace RaltaLio {
    /// <summary>
    /// Signed answers from the endpoint: a paid delivery, a paid list and an HTTP validation, each
    /// one a signed envelope of a payload.
    ///
    /// Verification checks the signature, then purpose/protocol/hostname/issuedAt, and only then the
    /// purpose's own fields. The only keys it verifies against are the ones built into this release.
    /// The key a payload verified with is returned too.
    /// </summary>
    public static class SignedAnswer {

        /// <summary>
        /// Malformed compares the signed purpose exactly, so a payload signed for one of these
        /// purposes is refused wherever another is expected.
        /// </summary>
        public const string PaidDelivery = "raltalio/paid-delivery";
        public const string PaidList = "raltalio/paid-list";
        public const string HttpValidation = "raltalio/http-validation";

        /// <summary>
        /// Caps on the decoded bytes; Base64 also derives a cap on the encoded string length from
        /// them.
        /// </summary>
        public const int MaxPayloadBytes = 65536;
        public const int MaxSignatureBytes = 1024;

        // The most files a validation answer may carry.
        public const int MaxValidationFiles = 10;

        // "<SHA-256>\r\nsectigo.com\r\n<unique value>", the unique value optional. No other byte is
        // allowed, so an answer cannot bring other content under /.well-known/.
        public const int MaxValidationContentBytes = 256;
        /// <summary>
        /// \A and \z anchor the very start and end, so a trailing newline cannot pass the way it
        /// could with $. The file name must be exactly 32 upper-case hex digits.
        /// </summary>
        public static readonly Regex ValidationPath = new Regex(@"\A/\.well-known/pki-validation/[0-9A-F]{32}\.txt\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Each line break may be CRLF or LF. The optional third line is 1 to 64 letters or digits,
        /// and one final line break is allowed.
        /// </summary>
        public static readonly Regex ValidationContent = new Regex(@"\A[0-9A-F]{64}\r?\nsectigo\.com(\r?\n[0-9A-Za-z]{1,64})?(\r?\n)?\z", RegexOptions.CultureInvariant);

        // An answer asking to be served for longer than this after it was issued is refused.
        public static readonly TimeSpan MaxValidationServe = TimeSpan.FromDays(14);

        /// <summary>
        /// Both hex patterns accept either case; the request-key hash is upper-cased before it is
        /// compared.
        /// </summary>
        static readonly Regex Sha1Hex = new Regex(@"\A[0-9A-Fa-f]{40}\z");
        static readonly Regex Sha256Hex = new Regex(@"\A[0-9A-Fa-f]{64}\z");

        // Everything a delivery answer's payload must carry as strings, beyond the header fields.
        static readonly string[] DeliveryFields = {
            "certificatePem", "chainPem", "keyPem",
            "keyPassphraseEncrypted", "keyPassphraseEncryption", "sha1", "sha256", "notAfter"
        };

        /// <summary>Verifies the envelope as the overload below does, without returning the key id.</summary>
        public static JObject Verify(JToken envelope, string purpose, IEnumerable<string> spkiBase64,
                                     out string reason, out string detail) {
            string keyId;
            return Verify(envelope, purpose, spkiBase64, out keyId, out reason, out detail);
        }

        /// <summary>
        /// Verifies the envelope's own signature and purpose-independent shape, returning the payload.
        ///
        /// <i>reason</i> says which check failed: "signature" for a signature that no built-in key
        /// verifies, "signed-payload" for an envelope or payload that is missing or malformed.
        /// <i>keyId</i> is the SHA-256 of the SubjectPublicKeyInfo the payload verified against.
        /// </summary>
        public static JObject Verify(JToken envelope, string purpose, IEnumerable<string> spkiBase64,
                                     out string keyId, out string reason, out string detail) {
            keyId = null;
            // reason starts as signed-payload and switches to signature only around the key check,
            // so every early return carries the right code.
            reason = "signed-payload";
            var env = envelope as JObject;
            // A missing envelope and a JSON null give the same detail.
            if (env == null) { detail = envelope == null || envelope.Type == JTokenType.Null ? "no signed envelope" : "the envelope is not an object"; return null; }

            // The payload is decoded before the signature, and either one failing returns here
            // with reason signed-payload.
            var payload = Base64(env["payload"], MaxPayloadBytes, "payload", out detail);
            if (payload == null) return null;
            var signature = Base64(env["signature"], MaxSignatureBytes, "signature", out detail);
            if (signature == null) return null;

            reason = "signature";
            var keys = (spkiBase64 ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrWhiteSpace(k)).ToList();
            if (keys.Count == 0) { detail = "no answer key is built into this service"; return null; }
            // The first key that verifies is kept, so that its id can be returned.
            var verified = keys.FirstOrDefault(k => SignedBy(payload, signature, k));
            if (verified == null) {
                // The envelope's keyId is not covered by the signature. It appears only in the
                // message, and only when it has the form of a SHA-256, so arbitrary text is never
                // echoed.
                var claimed = env["keyId"];
                var id = claimed?.Type == JTokenType.String ? (string)claimed : null;
                detail = "does not verify against any built-in answer key"
                       + (id != null && Sha256Hex.IsMatch(id) ? " (signed with " + id.ToUpperInvariant() + ")" : "");
                return null;
            }

            reason = "signed-payload";
            JObject p;
            // Parse only ever sees bytes whose signature has verified.
            try { p = Parse(payload); }
            catch (Exception e) { detail = "payload unreadable: " + e.Message; return null; }

            // Malformed returns null when every check passes. An exception while reading fields
            // also becomes a detail, so the payload still fails.
            try { detail = Malformed(p, purpose); }
            catch (Exception e) { detail = "payload unreadable: " + e.Message; }

            // reason is still signed-payload here.
            if (detail != null) return null;

            reason = null;
            // keyId and a clear reason are set only on this path, after every check has passed.
            keyId = KeyId(verified);
            return p;
        }

        /// <summary>
        /// The delivery receiver: the envelope's signature and shape, then what the payload was signed
        /// for — this machine, this request key, this hostname. The caller installs.
        /// </summary>
        public static JObject OpenDelivery(JToken envelope, string hostname, string instanceId,
                                           AsymmetricKeyParameter requestPublicKey,
                                           IEnumerable<string> spkiBase64,
                                           out string keyId, out string reason, out string detail) {
            keyId = null;
            string verifiedKeyId;
            var p = Verify(envelope, PaidDelivery, spkiBase64, out verifiedKeyId, out reason, out detail);
            // On a failed Verify, the short circuit keeps Verify's reason and detail; otherwise
            // SameMachine overwrites both.
            if (p == null || !SameMachine(p, instanceId, out reason, out detail)) return null;

            // The files must be for the request key this host holds.
            var keyHash = ((string)p["requestKeySha256"]).ToUpperInvariant();
            // Malformed already proved requestKeySha256 is 64 hex digits, so keyHash is never
            // null. It is upper-cased because Sha256Hex accepts either case while KeySha256
            // returns upper-case. With no request key held, a delivery is always refused.
            var ours = requestPublicKey == null ? null : KeySha256(requestPublicKey);
            if (ours == null || keyHash != ours) {
                reason = "request-key";
                detail = "signed for request key " + keyHash + (ours == null
                    ? ", and no request key is held" : ", not this request's " + ours);
                return null;
            }

            // Hostnames match case-insensitively, and an empty hostname on either side never
            // matches.
            if (!SameHost((string)p["hostname"], hostname)) {
                reason = "hostname";
                detail = "signed for " + Short((string)p["hostname"]) + ", not " + (hostname ?? "(no hostname)");
                return null;
            }

            // The verified key id is handed out only after the machine, request-key and hostname
            // checks all passed.
            keyId = verifiedKeyId;
            return p;
        }

        /// <summary>The list answer's receiver: signed, for this machine and this hostname.</summary>
        public static JObject OpenList(JToken envelope, string hostname, string instanceId,
                                       IEnumerable<string> spkiBase64,
                                       out string keyId, out string reason, out string detail) {
            keyId = null;
            string verifiedKeyId;
            // The same steps as OpenDelivery without the request-key check. Malformed has already
            // required sha1 to be an array of SHA-1 hex strings.
            var p = Verify(envelope, PaidList, spkiBase64, out verifiedKeyId, out reason, out detail);
            if (p == null || !SameMachine(p, instanceId, out reason, out detail)) return null;
            if (!SameHost((string)p["hostname"], hostname)) { reason = "hostname"; detail = "signed for " + Short((string)p["hostname"]) + ", not " + (hostname ?? "(no hostname)"); return null; }
            keyId = verifiedKeyId;
            return p;
        }

        /// <summary>The validation answer's receiver: signed, for this machine and this hostname.</summary>
        public static JObject OpenHttpValidation(JToken envelope, string hostname, string instanceId,
                                                 IEnumerable<string> spkiBase64,
                                                 out string keyId, out string reason, out string detail) {
            keyId = null;
            string verifiedKeyId;
            // Malformed has already bounded serveUntil and checked every file's path and content,
            // so only the machine and host checks remain.
            var p = Verify(envelope, HttpValidation, spkiBase64, out verifiedKeyId, out reason, out detail);
            if (p == null || !SameMachine(p, instanceId, out reason, out detail)) return null;
            if (!SameHost((string)p["hostname"], hostname)) { reason = "hostname"; detail = "signed for " + Short((string)p["hostname"]) + ", not " + (hostname ?? "(no hostname)"); return null; }
            keyId = verifiedKeyId;
            return p;
        }

        /// <summary>
        /// Ordinal comparison of the signed instance id with this host's own. A null own id — the
        /// instance metadata service unreadable — fails closed.
        /// </summary>
        static bool SameMachine(JObject p, string own, out string reason, out string detail) {
            // An instanceId that is not a string counts as missing.
            var claimed = p["instanceId"]?.Type == JTokenType.String ? (string)p["instanceId"] : null;
            // A payload with no instance id is reported as malformed (signed-payload), not as a
            // mismatch.
            if (string.IsNullOrEmpty(claimed)) { reason = "signed-payload"; detail = "instanceId missing"; return false; }
            if (own == null) { reason = "instance"; detail = "signed for instance " + Short(claimed) + ", and this host's own instance id could not be read from the instance metadata service"; return false; }
            // The comparison is ordinal, so ids that differ only in case do not match.
            if (!string.Equals(claimed, own, StringComparison.Ordinal)) { reason = "instance"; detail = "signed for instance " + Short(claimed) + ", not this host's " + own; return false; }
            reason = null; detail = null;
            return true;
        }

        /// <summary>SHA-256 (upper-case hex) of a public key's SubjectPublicKeyInfo DER.</summary>
        public static string KeySha256(AsymmetricKeyParameter publicKey) {
            // Hashes the DER of the SubjectPublicKeyInfo, so one key gives the same id whether it
            // started as base64 SPKI text or as a key object.
            var der = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey).GetDerEncoded();
            using (var sha = SHA256.Create()) return Pem.Hex(sha.ComputeHash(der));
        }

        /// <summary>KeySha256 of an SPKI key in base64.</summary>
        public static string KeyId(string spkiBase64) {
            // Whitespace is trimmed first; bad base64 or bad key data throws to the caller.
            return KeySha256(PublicKeyFactory.CreateKey(Convert.FromBase64String(spkiBase64.Trim())));
        }

        /// <summary>The key ids of the given keys. An unusable key is logged and left out.</summary>
        public static string[] KeyIds(IEnumerable<string> spkiBase64) {
            var ids = new List<string>();
            // Null input gives an empty array, and repeated keys collapse into one id.
            foreach (var k in spkiBase64 ?? Enumerable.Empty<string>()) {
                if (string.IsNullOrWhiteSpace(k)) continue;
                try { ids.Add(KeyId(k)); } catch (Exception e) { Log.Warn("answer key unusable: " + e.Message); }
            }
            return ids.Distinct().ToArray();
        }

        /// <summary>A payload field's ISO-8601 time, or null when absent, empty or unreadable.</summary>
        public static DateTimeOffset? Instant(JObject payload, string field) {
            // A value that is not a string, such as a number or a JSON date token, counts as
            // absent.
            return payload?[field]?.Type == JTokenType.String ? Updater.ParseInstant((string)payload[field]) : null;
        }

        static bool SameHost(string signed, string ours) {
            // Both sides must be non-empty, so two missing hostnames never count as the same host.
            return !string.IsNullOrEmpty(signed) && !string.IsNullOrEmpty(ours) &&
                   string.Equals(signed, ours, StringComparison.OrdinalIgnoreCase);
        }

        static byte[] Base64(JToken t, int max, string name, out string why) {
            why = null;
            // Missing, non-string and empty all give the same message.
            if (t == null || t.Type != JTokenType.String || ((string)t).Length == 0) { why = "the envelope has no " + name; return null; }
            var text = (string)t;
            // Base64 grows by four thirds: this refuses an oversized string before decoding it.
            if (text.Length > (max + 2) / 3 * 4) { why = name + " larger than " + max + " bytes"; return null; }
            byte[] bytes;
            try { bytes = Convert.FromBase64String(text); }
            catch (FormatException) { why = name + " is not base64"; return null; }
            // The decoded length is checked again because the string limit rounds up to whole
            // base64 groups: 1368 characters can decode to 1026 bytes, which is more than 1024.
            if (bytes.Length == 0 || bytes.Length > max) { why = name + (bytes.Length == 0 ? " is empty" : " larger than " + max + " bytes"); return null; }
            return bytes;
        }

        /// <summary>
        /// As with the manifest, this is SHA256withRSA over the decoded payload. A key that fails
        /// is logged and counts as no match, so the remaining keys are still tried.
        /// </summary>
        static bool SignedBy(byte[] payload, byte[] signature, string spkiBase64) {
            try {
                var pub = PublicKeyFactory.CreateKey(Convert.FromBase64String(spkiBase64.Trim()));
                var verifier = SignerUtilities.GetSigner("SHA256WITHRSA");
                verifier.Init(false, pub);
                verifier.BlockUpdate(payload, 0, payload.Length);
                return verifier.VerifySignature(signature);
            } catch (Exception e) { Log.Warn("answer key unusable: " + e.Message); return false; }
        }

        // Strict UTF-8, duplicate names refused, dates kept as the strings they were signed as, and
        // nothing allowed after the object.
        static JObject Parse(byte[] bytes) {
            // Passing true makes GetString throw on an invalid byte sequence instead of
            // substituting replacement characters.
            var text = new UTF8Encoding(false, true).GetString(bytes);
            // DateParseHandling.None keeps ISO times as string tokens, which Instant needs because
            // it reads only string-typed values.
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None }) {
                // A repeated property name throws, so a payload cannot carry two different values
                // for the same field.
                var o = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                // A further successful Read means another token follows the object, such as a
                // second object appended after the first.
                if (reader.Read()) throw new JsonReaderException("more after the object");
                return o;
            }
        }

        /// <summary>
        /// Returns null when the payload is valid, otherwise the reason. Every purpose first needs
        /// an exact purpose, protocol 1, a non-empty hostname and a readable issuedAt.
        /// </summary>
        static string Malformed(JObject o, string purpose) {
            var got = o["purpose"];
            if (got?.Type != JTokenType.String) return "no purpose";
            if ((string)got != purpose) return "purpose " + Short((string)got) + ", not " + purpose;
            var protocol = o["protocol"];
            // The token must be an integer whose text is exactly 1, so 1.0 (a float) and "1" (a
            // string) are both refused.
            if (protocol?.Type != JTokenType.Integer || protocol.ToString(Formatting.None) != "1")
                return "protocol " + Short(protocol?.ToString(Formatting.None) ?? "missing") + ", not 1";
            if (o["hostname"]?.Type != JTokenType.String || ((string)o["hostname"]).Length == 0) return "hostname missing";
            if (!Instant(o, "issuedAt").HasValue) return "issuedAt missing or unreadable";

            if (purpose == PaidDelivery) {
                if (o["requestKeySha256"]?.Type != JTokenType.String || !Sha256Hex.IsMatch((string)o["requestKeySha256"]))
                    return "requestKeySha256 missing or not a SHA-256";
                // Only presence and string type are checked here, not the contents of these
                // fields.
                foreach (var name in DeliveryFields) {
                    var t = o[name];
                    if (t?.Type != JTokenType.String) return name + " missing";
                }
                // A delivery also needs a readable idleDeadlineUtc.
                if (!Instant(o, "idleDeadlineUtc").HasValue) return "idleDeadlineUtc missing or unreadable";
            } else if (purpose == PaidList) {
                var shas = o["sha1"] as JArray;
                // Each entry must be a 40-digit hex string in either case; an empty array passes.
                if (shas == null || shas.Any(t => t.Type != JTokenType.String || !Sha1Hex.IsMatch((string)t))) return "sha1 is not a list of SHA-1s";
            } else if (purpose == HttpValidation) {
                // Validation answers have their own checks and return from here directly.
                return MalformedValidation(o);
            }
            return null;
        }

        static string MalformedValidation(JObject o) {
            // The serving interval first, and only then the files.
            var issued = Instant(o, "issuedAt").Value;
            var serveUntil = Instant(o, "serveUntil");
            if (!serveUntil.HasValue) return "serveUntil missing or unreadable";
            if (serveUntil.Value <= issued) return "serveUntil " + Short((string)o["serveUntil"]) + " is not after issuedAt";
            // An interval of exactly 14 days passes, and 14 days plus one second fails; an equal
            // or earlier serveUntil has already been refused above.
            if (serveUntil.Value - issued > MaxValidationServe)
                return "serveUntil " + Short((string)o["serveUntil"]) + " is more than " + MaxValidationServe.TotalDays + " days after issuedAt";

            var files = o["files"] as JArray;
            if (files == null) return "files is not a list";
            // An empty list passes; at most 10 entries are allowed.
            if (files.Count > MaxValidationFiles) return files.Count + " files, more than " + MaxValidationFiles;
            // Two entries for one path are two conflicting answers.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var t in files) {
                var f = t as JObject;
                if (f == null) return "a file is not an object";
                // A path that is not a string counts as missing. The message then shows its JSON
                // text, cut to 80 characters by Short.
                var path = f["path"]?.Type == JTokenType.String ? (string)f["path"] : null;
                if (path == null || !ValidationPath.IsMatch(path))
                    return "file path " + Short(path ?? f["path"]?.ToString(Formatting.None) ?? "missing")
                         + " is not /.well-known/pki-validation/<32 upper-case hex>.txt";
                // The set compares ordinally, and the pattern allows only upper-case, so each file
                // has exactly one spelling and duplicates cannot hide behind case.
                if (!seen.Add(path)) return "file path " + path + " is listed twice";
                var content = f["content"]?.Type == JTokenType.String ? (string)f["content"] : null;
                if (content == null) return "content of " + path + " missing";
                // && binds tighter than ||, so tab and other control characters fail while CR and
                // LF pass. With only printable ASCII allowed, 256 characters means 256 bytes.
                if (content.Length > MaxValidationContentBytes || content.Any(c => c > '~' || c < ' ' && c != '\r' && c != '\n'))
                    return "content of " + path + " is not plain ASCII of at most " + MaxValidationContentBytes + " bytes";
                // The regex then fixes the exact shape: 64 upper-case hex digits, a line break,
                // the fixed domain line, then an optional token line.
                if (!ValidationContent.IsMatch(content))
                    return "content of " + path + " is not <64 upper-case hex>, sectigo.com and an optional unique value, one per line";
            }
            return null;
        }

        /// <summary>
        /// Echoed text is cut to 80 characters plus "...", and null prints as the word null.
        /// </summary>
        static string Short(string s) { return s == null ? "null" : s.Length > 80 ? s.Substring(0, 80) + "..." : s; }
    }
}
