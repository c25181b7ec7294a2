/*
 * Certificate facts read from the tests' own certificates, and chains walked to given roots.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace RaltaLio.Tests {

    /// <summary>
    /// Root and Intermediate are built once for the class. The intermediate is a CA valid a year
    /// either side of now, and its subject makes leaves issued under it count as Let's Encrypt
    /// issued.
    /// </summary>
    public class PemTests {

        static readonly Issued Root = Certs.Root();
        static readonly Issued Intermediate = Certs.Make("O=Let's Encrypt,CN=R10", Certs.Key(1), Root, true, DateTime.UtcNow.AddYears(-1), DateTime.UtcNow.AddYears(1));

        /// <summary>
        /// Certificates ignores text outside BEGIN/END blocks and accepts CRLF line endings. Encode
        /// always writes LF with lines of at most 64 characters, so re-encoding gives the plain LF
        /// text of the two blocks.
        /// </summary>
        [Fact]
        public void CertificatesReadAndEncodeBack() {
            var leaf = Certs.Leaf(Intermediate, "CN=fm.example.org", Certs.Key(2), 90, "fm.example.org");
            string pem = "junk\n" + Pem.Encode(leaf.Cert).Replace("\n", "\r\n") + "between\n" + Pem.Encode(Intermediate.Cert);
            var read = Pem.Certificates(pem);
            Assert.Equal(new[] { leaf.Cert, Intermediate.Cert }, read);
            Assert.Equal(Pem.Encode(leaf.Cert) + Pem.Encode(Intermediate.Cert), Pem.Encode(read));
            Assert.True(Pem.Encode(leaf.Cert).Split('\n').All(l => l.Length <= 64));
            Assert.Equal(leaf.Cert, Pem.First(pem));
            // A block whose body is not valid base64 makes First return null instead of throwing.
            Assert.Null(Pem.First("-----BEGIN CERTIFICATE-----\n!!\n-----END CERTIFICATE-----"));
            Assert.Equal(leaf.Cert, Pem.FromDer(leaf.Cert.GetEncoded()));
        }

        /// <summary>
        /// With two CNs, CommonName returns the first. DnsNames lower-cases the names, skips the IP
        /// entry and keeps their order. Sha1 equals the platform's upper-case Thumbprint, and
        /// Sha256 is upper-case hex without dashes.
        /// </summary>
        [Fact]
        public void FactsOfACertificate() {
            var notAfter = new DateTime(2027, 5, 5, 12, 34, 56, DateTimeKind.Utc);
            var leaf = Certs.Make("CN=fm.example.org,CN=second", Certs.Key(2), Intermediate, false, DateTime.UtcNow.AddDays(-1), notAfter,
                                  "FM.example.org", "ip:192.0.2.1", "www.example.org");
            byte[] der = leaf.Cert.GetEncoded();
            Assert.Equal(new System.Security.Cryptography.X509Certificates.X509Certificate2(der).Thumbprint, Pem.Sha1(leaf.Cert));
            using (var sha = SHA256.Create()) Assert.Equal(BitConverter.ToString(sha.ComputeHash(der)).Replace("-", ""), Pem.Sha256(leaf.Cert));
            Assert.Equal("fm.example.org", Pem.CommonName(leaf.Cert));
            Assert.Equal(new[] { "fm.example.org", "www.example.org" }, Pem.DnsNames(leaf.Cert));
            Assert.Equal(notAfter, Pem.NotAfterUtc(leaf.Cert));
            // Iso writes the UTC time with a "+00:00" offset, not "Z".
            Assert.Equal("2027-05-05T12:34:56+00:00", Pem.Iso(Pem.NotAfterUtc(leaf.Cert)));
            // The host match ignores case and looks at the leaf's DNS names. The intermediate is a
            // CA issued by the root, so it is not counted.
            Assert.True(Pem.IsLetsEncryptFor(leaf.Cert, "WWW.example.org"));
            Assert.False(Pem.IsLetsEncryptFor(leaf.Cert, "other.example.org"));
            Assert.False(Pem.IsLetsEncryptFor(Intermediate.Cert, "fm.example.org"));
        }

        [Fact]
        public void NorlanorNames() {
            // IsNorlanorWildcard looks only at the CN and ignores case, so a wildcard only in the
            // SAN fails it. NamesNorlanor checks the SANs and every CN, including a second one.
            var wildcard = Certs.Leaf(Root, "CN=*.NorlaNor.com", Certs.Key(2), 90);
            var sanOnly = Certs.Leaf(Root, "CN=fm.example.org", Certs.Key(2), 90, "*.norlanor.com");
            var secondCn = Certs.Leaf(Root, "CN=fm.example.org,CN=norlanor.com", Certs.Key(2), 90);
            Assert.True(Pem.IsNorlanorWildcard(wildcard.Cert));
            Assert.False(Pem.IsNorlanorWildcard(sanOnly.Cert));
            Assert.True(Pem.NamesNorlanor(sanOnly.Cert));
            Assert.True(Pem.NamesNorlanor(secondCn.Cert));
            Assert.False(Pem.NamesNorlanor(Certs.Leaf(Root, "CN=fm.example.org", Certs.Key(2), 90, "fm.example.org").Cert));
            // The name check trims spaces and a trailing dot and ignores case. It accepts the
            // domain itself and its subdomains, but not a name that merely ends in the same
            // letters. Null gives false.
            Assert.True(Pem.IsNorlanorName(" norlanor.com. "));
            Assert.True(Pem.IsNorlanorName("FM.Norlanor.com"));
            Assert.False(Pem.IsNorlanorName("xnorlanor.com"));
            Assert.False(Pem.IsNorlanorName(null));
        }

        /// <summary>
        /// ChainsTo walks from the leaf through the given intermediates to one of the given roots
        /// at the given time. why stays null on success and otherwise names the first reason for
        /// failing.
        /// </summary>
        [Fact]
        public void ChainsToWalksToACarriedRoot() {
            var leaf = Certs.Leaf(Intermediate, "CN=fm.example.org", Certs.Key(2), 90);
            var now = DateTime.UtcNow;
            string why;
            Assert.True(Pem.ChainsTo(leaf.Cert, new[] { Intermediate.Cert }, new[] { Root.Cert }, now, out why));
            Assert.Null(why);

            // The leaf is valid for 90 days, so 91 days later it has expired.
            Assert.False(Pem.ChainsTo(leaf.Cert, new[] { Intermediate.Cert }, new[] { Root.Cert }, now.AddDays(91), out why));
            Assert.Equal("leaf not valid now", why);

            // A root with the same name but another key did not sign the intermediate.
            var impostor = Certs.Make("CN=Test Root", Certs.Key(3), null, true, now.AddYears(-1), now.AddYears(1));
            Assert.False(Pem.ChainsTo(leaf.Cert, new[] { Intermediate.Cert }, new[] { impostor.Cert }, now, out why));
            Assert.StartsWith("no path from ", why);
            // Without intermediates, the leaf's issuer is not among the roots, so no path is
            // found.
            Assert.False(Pem.ChainsTo(leaf.Cert, new Org.BouncyCastle.X509.X509Certificate[0], new[] { Root.Cert }, now, out why));

            // A and B sign each other, so the walk goes round until its depth runs out.
            var b0 = Certs.Make("CN=B", Certs.Key(3), null, true, now.AddYears(-1), now.AddYears(1));
            // b0 is a self-signed B that signs A. b is B again, same key, now signed by A, so A
            // and B sign each other. A leaf under A only ever reaches A or B, never the root.
            var a = Certs.Make("CN=A", Certs.Key(1), b0, true, now.AddYears(-1), now.AddYears(1));
            var b = Certs.Make("CN=B", Certs.Key(3), a, true, now.AddYears(-1), now.AddYears(1));
            var looped = Certs.Leaf(a, "CN=fm.example.org", Certs.Key(2), 90);
            Assert.False(Pem.ChainsTo(looped.Cert, new[] { a.Cert, b.Cert }, new[] { Root.Cert }, now, out why));
            Assert.Equal("chain too long", why);
        }
    }
}
