/*
 * Secrets under machine DPAPI in a temporary data folder, and a stored Bundle read back whole.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RaltaLio.Tests {

    /// <summary>
    /// Each test uses its own temporary data folder, so saved files do not collide.
    /// </summary>
    public class SecretsTests {

        /// <summary>
        /// The bundle goes through JSON and the secret store and comes back whole. The +2 hour
        /// deadline compares equal because DateTimeOffset equality compares the instant. The chain
        /// keeps its single root, and Keys.Matches shows the key still pairs with the certificate.
        /// </summary>
        [Fact]
        public void ABundleSurvivesTheSecretStore() {
            var root = Certs.Root();
            var leaf = Certs.Leaf(root, "CN=fm.example.org", Certs.Key(2), 90, "fm.example.org");
            var bundle = new Bundle {
                Kind = "paid", Certificate = leaf.Cert, Chain = { root.Cert }, Key = leaf.Key,
                IdleDeadlineUtc = new DateTimeOffset(2027, 3, 4, 14, 30, 0, TimeSpan.FromHours(2)), AnswerKeyId = "AB12",
            };
            var secrets = new Secrets(new Paths(Temp.Folder()));
            secrets.Save("bundle", bundle.ToJson());

            var back = Bundle.FromJson(secrets.Load("bundle"));
            Assert.Equal(bundle.IdleDeadlineUtc, back.IdleDeadlineUtc);
            Assert.Equal(bundle.Sha1, back.Sha1);
            Assert.Equal(root.Cert, Assert.Single(back.Chain));
            Assert.True(Keys.Matches(back.Key.Public, back.Certificate));
            Assert.Equal("AB12", back.AnswerKeyId);
        }

        /// <summary>
        /// Load of a name never saved gives null. Save writes "name.bin" into the data folder, and
        /// the plain value does not appear in that file's text. Delete removes it, so Exists is
        /// false again.
        /// </summary>
        [Fact]
        public void SaveLoadExistsDelete() {
            var data = Temp.Folder();
            var secrets = new Secrets(new Paths(data));
            Assert.Null(secrets.Load("x"));
            Assert.False(secrets.Exists("x"));

            secrets.Save("x", new JObject { ["user"] = "admin" });
            Assert.True(secrets.Exists("x"));
            Assert.DoesNotContain("admin", File.ReadAllText(Path.Combine(data, "x.bin")));
            Assert.Equal("admin", (string)secrets.Load("x")["user"]);

            secrets.Delete("x");
            Assert.False(secrets.Exists("x"));
        }
    }
}
