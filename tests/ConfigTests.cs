/*
 * Settings read from Mono's registry, and the defaults.
 */
using Microsoft.Win32;
using Xunit;

namespace RaltaLio.Tests {

    /// <summary>
    /// Tests in the "Process" collection run one at a time, because they change machine-wide
    /// registry state.
    /// </summary>
    [Collection("Process")]
    public class ConfigTests {

        /// <summary>
        /// Clears every value under Config's key and writes only those given. Config.Load runs
        /// inside the scope, so it reads exactly these values.
        /// </summary>
        static Config LoadWith(object endpoint, object staging, RegistryValueKind stagingKind = RegistryValueKind.DWord) {
            using (var scope = new RegistryScope(Config.KeyPath)) {
                using (var k = scope.Open(true)) {
                    foreach (var n in k.GetValueNames()) k.DeleteValue(n);
                    if (endpoint != null) k.SetValue("Endpoint", endpoint);
                    if (staging != null) k.SetValue("Staging", staging, stagingKind);
                }
                return Config.Load();
            }
        }

        [Fact]
        public void LoadReadsEndpointAndStaging() {
            var c = LoadWith("https://127.0.0.1:8443/api", 1);
            // The endpoint read back gains a trailing slash.
            Assert.Equal("https://127.0.0.1:8443/api/", c.Endpoint);
            Assert.True(c.Staging);
        }

        [Fact]
        public void LoadKeepsDefaultsForWhatIsMissingOrInvalid() {
            // An http endpoint is refused in favour of the default. A Staging written as a string
            // rather than a DWord counts as unset.
            var c = LoadWith("http://127.0.0.1:8080/", "1", RegistryValueKind.String);
            Assert.Equal(Config.DefaultEndpoint, c.Endpoint);
            Assert.False(c.Staging);

            using (var scope = new RegistryScope(Config.KeyPath)) {
                // With the whole key deleted, Load falls back to every default.
                using (var m = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) m.DeleteSubKeyTree(Config.KeyPath, false);
                c = Config.Load();
            }
            Assert.Equal(Config.DefaultEndpoint, c.Endpoint);
            Assert.False(c.Staging);
        }
    }
}
