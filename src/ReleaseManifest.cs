/*
 * Checks a release manifest against the built-in update keys, turns the signed JSON into typed
 * fields, and decides whether that release should replace the running version. Verify works in a
 * fixed order. It applies size limits to both byte arrays, requires at least one usable key, needs
 * a SHA256withRSA signature from any one key, and only then parses the JSON and checks its fields,
 * so unsigned bytes are never parsed. A manifest that passes can then be given to AppliesTo with
 * the current version, which ranks versions numerically through Compare and Parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Security;

namespace RaltaLio {

    /// <summary>A signed release manifest.</summary>
    public sealed class ReleaseManifest {

        public const string Product = "NorlaNor SSL Updater";

        // A larger answer is refused before its signature is checked.
        public const int MaxManifestBytes = 16 * 1024;
        /// <summary>
        /// Caps the signature the same way, before any key is tried.
        /// </summary>
        public const int MaxSignatureBytes = 1024;

        // The largest installer a signed manifest may claim.
        public const long MaxInstallerBytes = 64L * 1024 * 1024;

        /// <summary>
        /// Each part is one to four digits, so Version and MinVersion always parse into int without
        /// overflow in Parts.
        /// </summary>
        static readonly Regex VersionPattern = new Regex(@"^\d{1,4}\.\d{1,4}\.\d{1,4}$");
        /// <summary>
        /// The pattern alone allows any version in the name; Verify also requires the name to carry
        /// exactly the manifest's own Version.
        /// </summary>
        static readonly Regex FilePattern = new Regex(@"^RaltaLioSetup-\d{1,4}\.\d{1,4}\.\d{1,4}\.exe$");
        /// <summary>
        /// Only lower-case hex matches, but Verify lower-cases the field first, so upper-case hex
        /// in a manifest is still accepted.
        /// </summary>
        static readonly Regex Sha256Pattern = new Regex(@"^[0-9a-f]{64}$");

        public string Version;           // MAJOR.MINOR.PATCH
        public string File;              // RaltaLioSetup-<version>.exe
        public string Sha256;            // lower-case hex of the installer file
        public long Size;                // the installer file's length
        public string MinVersion;        // lowest version that may take this one
        public string SignedAt;          // when the manifest was signed

        /// <summary>
        /// Verifies <i>signature</i> against <i>manifest</i> with any of the built-in update keys and
        /// parses the manifest. Null on any failure, with the reason in <i>why</i>.
        /// </summary>
        public static ReleaseManifest Verify(byte[] manifest, byte[] signature,
                                             IEnumerable<string> spkiBase64, out string why) {

            why = null;
            // Empty or oversized input is refused before any cryptography; exactly 16384 bytes is
            // still accepted.
            if (manifest == null || manifest.Length == 0 || manifest.Length > MaxManifestBytes) {
                why = "manifest missing or too large";
                return null;
            }
            if (signature == null || signature.Length == 0 || signature.Length > MaxSignatureBytes) {
                why = "signature missing or too large";
                return null;
            }

            // Null and blank entries are dropped, so a list holding only blanks counts as no keys
            // at all.
            var keys = (spkiBase64 ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrWhiteSpace(k)).ToList();
            if (keys.Count == 0) {
                why = "no update key is built into this service";
                return null;
            }
            // Any one key is enough. A key that cannot be parsed is logged by SignedBy and counts
            // as not verifying, so the other keys are still tried.
            if (!keys.Any(k => SignedBy(manifest, signature, k))) {
                why = "signature does not verify against any built-in update key";
                return null;
            }

            JObject json;
            // Parsing runs only after the signature verified, so the text read is exactly the
            // bytes that were signed.
            try { json = Json.Parse(Encoding.UTF8.GetString(manifest)); }
            catch (Exception e) { why = "signed manifest unreadable: " + e.Message; return null; }

            // Fields are read before they are validated. A missing size becomes 0 and then fails
            // the range check below.
            var m = new ReleaseManifest {
                Version = (string)json["version"],
                File = (string)json["file"],
                Sha256 = ((string)json["sha256"])?.ToLowerInvariant(),
                Size = (long?)json["size"] ?? 0,
                MinVersion = (string)json["minVersion"],
                SignedAt = (string)json["signedAt"]
            };

            // Checks run in order and the first failure sets why, skipping the rest. For version
            // 1.2.3 the file must be exactly RaltaLioSetup-1.2.3.exe. MinVersion is optional, but
            // when present it must be well formed.
            if ((string)json["product"] != Product)
                why = "signed for another product: " + (string)json["product"];
            else if (m.Version == null || !VersionPattern.IsMatch(m.Version))
                why = "version malformed";
            else if (m.File == null || !FilePattern.IsMatch(m.File) ||
                     m.File != "RaltaLioSetup-" + m.Version + ".exe")
                why = "file name malformed";
            else if (m.Sha256 == null || !Sha256Pattern.IsMatch(m.Sha256))
                why = "sha256 malformed";
            else if (m.Size <= 0 || m.Size > MaxInstallerBytes)
                why = "size out of range";
            else if (m.MinVersion != null && !VersionPattern.IsMatch(m.MinVersion))
                why = "minVersion malformed";

            // Any reason means no manifest is returned, so a caller never receives a partly valid
            // object.
            return why == null ? m : null;
        }

        /// <summary>
        /// Verifies SHA-256 with RSA over the raw manifest bytes. A bad key, bad base64 or verifier
        /// error is logged and treated as no match.
        /// </summary>
        static bool SignedBy(byte[] manifest, byte[] signature, string spkiBase64) {
            try {
                var pub = PublicKeyFactory.CreateKey(Convert.FromBase64String(spkiBase64.Trim()));
                var verifier = SignerUtilities.GetSigner("SHA256WITHRSA");
                verifier.Init(false, pub);
                verifier.BlockUpdate(manifest, 0, manifest.Length);
                return verifier.VerifySignature(signature);
            } catch (Exception e) { Log.Warn("update key unusable: " + e.Message); return false; }
        }

        /// <summary>
        /// Whether this release is worth installing over <i>current</i>, and if not, why.
        /// </summary>
        public bool AppliesTo(string current, out string why) {
            why = null;
            // Equal versions are refused too: 1.2.3 over 1.2.3 fails, while 1.2.4 over 1.2.3
            // passes.
            if (Compare(Version, current) <= 0)
                why = "not newer than " + current;
            else if (MinVersion != null && Compare(current, MinVersion) < 0)
                why = current + " is older than the release's minimum " + MinVersion;
            return why == null;
        }

        /// <summary>Numeric comparison of MAJOR.MINOR.PATCH; missing parts count as zero.</summary>
        public static int Compare(string a, string b) {
            // Parts never returns null, so a null version compares like 0. The shorter array is
            // padded with zeros, so 1.2 equals 1.2.0.
            int[] x = Parts(a), y = Parts(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
                int l = i < x.Length ? x[i] : 0, r = i < y.Length ? y[i] : 0, c = l.CompareTo(r);
                if (c != 0) return c;
            }
            return 0;
        }

        static int[] Parts(string v) {
            // Anything after '+' is dropped, and a part that is not an integer counts as 0:
            // "1.2.3+b7" gives [1,2,3], "1.x" gives [1,0] and null gives [0].
            return ((v ?? "").Split('+')[0].Split('.')).Select(p => { int n; return int.TryParse(p, out n) ? n : 0; }).ToArray();
        }
    }
}
