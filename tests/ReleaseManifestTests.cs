/*
 * Release manifests signed with the tests' own update key, and whether a release applies.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RaltaLio.Tests {

    public class ReleaseManifestTests {

        /// <summary>
        /// Holds the SPKI of the tests' signing key, so signatures made by Signed.Sign verify. The
        /// built-in UpdateKeys.Spki set does not verify them.
        /// </summary>
        static readonly string[] TestKeys = { Signed.Spki(Signed.Key) };

        /// <summary>
        /// The file name embeds the version, and the hash is upper-case. Each refusal test changes
        /// one field of this manifest.
        /// </summary>
        static JObject Manifest(string version = "1.4.0") {
            return new JObject {
                ["product"] = ReleaseManifest.Product, ["version"] = version, ["file"] = "RaltaLioSetup-" + version + ".exe",
                ["sha256"] = new string('A', 64), ["size"] = 123456, ["minVersion"] = "1.2.0", ["signedAt"] = "2026-12-01T00:00:00Z",
            };
        }

        /// <summary>
        /// Signs the exact bytes and verifies them. It asserts that exactly one of manifest and
        /// reason is returned, then gives back the reason.
        /// </summary>
        static string Why(JObject manifest, string[] keys = null) {
            var bytes = Encoding.UTF8.GetBytes(manifest.ToString());
            string why;
            var m = ReleaseManifest.Verify(bytes, Signed.Sign(bytes, Signed.Key), keys ?? TestKeys, out why);
            Assert.Equal(m == null, why != null);
            return why;
        }

        [Fact]
        public void AManifestVerifies() {
            var bytes = Encoding.UTF8.GetBytes(Manifest().ToString());
            string why;
            var m = ReleaseManifest.Verify(bytes, Signed.Sign(bytes, Signed.Key), TestKeys, out why);
            Assert.Null(why);
            Assert.Equal("1.4.0", m.Version);
            // The upper-case hash comes back lower-cased.
            Assert.Equal(new string('a', 64), m.Sha256);
            Assert.Equal(123456, m.Size);
            Assert.Equal("2026-12-01T00:00:00Z", m.SignedAt);
        }

        [Fact]
        public void ManifestRefusals() {
            Assert.Equal("signature does not verify against any built-in update key", Why(Manifest(), UpdateKeys.Spki));
            var big = Manifest();
            // The padding alone is MaxManifestBytes long, so the serialised manifest must be over
            // the limit.
            big["padding"] = new string(' ', ReleaseManifest.MaxManifestBytes);
            Assert.Equal("manifest missing or too large", Why(big));
            var other = Manifest();
            other["product"] = "Another Product";
            Assert.StartsWith("signed for another product", Why(other));
            var renamed = Manifest();
            // The file name must match the version field, so a 1.5.0 file under version 1.4.0 is
            // refused.
            renamed["file"] = "RaltaLioSetup-1.5.0.exe";
            Assert.Equal("file name malformed", Why(renamed));
        }

        /// <summary>
        /// A release applies only when it is newer than the current version and the current version
        /// is at least minVersion. An equal version is refused, and so is one below the minimum.
        /// </summary>
        [Fact]
        public void AppliesToANewerReleaseAboveTheMinimum() {
            var bytes = Encoding.UTF8.GetBytes(Manifest().ToString());
            string why;
            var m = ReleaseManifest.Verify(bytes, Signed.Sign(bytes, Signed.Key), TestKeys, out why);
            Assert.True(m.AppliesTo("1.3.9", out why));
            Assert.False(m.AppliesTo("1.4.0", out why));
            Assert.Equal("not newer than 1.4.0", why);
            Assert.False(m.AppliesTo("1.1.9", out why));
            Assert.Equal("1.1.9 is older than the release's minimum 1.2.0", why);
        }

        /// <summary>
        /// Versions compare part by part as numbers, with missing parts counted as zero. So "1.2"
        /// equals "1.2.0", and 10 is above 9 even though "10" sorts first as text.
        /// </summary>
        [Fact]
        public void CompareIsNumeric() {
            Assert.Equal(0, ReleaseManifest.Compare("1.2", "1.2.0"));
            Assert.True(ReleaseManifest.Compare("1.10.0", "1.9.9") > 0);
            Assert.True(ReleaseManifest.Compare("1.9.9", "1.10.0") < 0);
        }
    }
}
