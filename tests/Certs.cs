/*
 * Makes the tests' own certificates with BouncyCastle: roots, intermediates and leaves with the
 * names, dates and keys a test asks for. Keys are 1024-bit RSA made once and shared, which keeps
 * the suite quick; the library's own 2048-bit keys are made where a job is under test.
 */
using System;
using System.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace RaltaLio.Tests {

    /// <summary>A certificate and the key pair it certifies.</summary>
    public sealed class Issued {
        public X509Certificate Cert;
        public AsymmetricCipherKeyPair Key;
    }

    public static class Certs {
        static readonly SecureRandom Random = new SecureRandom();
        static readonly AsymmetricCipherKeyPair[] Pool = Enumerable.Range(0, 4).Select(_ => NewKey()).ToArray();
        static long serial = 1;

        /// <summary>Shared test keys: 0 for roots, 1 for intermediates, 2 and 3 for leaves.</summary>
        public static AsymmetricCipherKeyPair Key(int i) { return Pool[i]; }

        public static AsymmetricCipherKeyPair NewKey() {
            var g = new RsaKeyPairGenerator();
            g.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), Random, 1024, 25));
            return g.GenerateKeyPair();
        }

        /// <summary>A self-signed CA named by subject, valid a year either side of now.</summary>
        public static Issued Root(string subject = "CN=Test Root") {
            return Make(subject, Key(0), null, true, DateTime.UtcNow.AddYears(-1), DateTime.UtcNow.AddYears(1));
        }

        /// <summary>
        /// A certificate for subject signed by issuer (itself when issuer is null). A name in dns
        /// that starts with "ip:" is an IP address SAN, any other a DNS name.
        /// </summary>
        public static Issued Make(string subject, AsymmetricCipherKeyPair key, Issued issuer, bool ca,
                                  DateTime notBefore, DateTime notAfter, params string[] dns) {
            var g = new X509V3CertificateGenerator();
            g.SetSerialNumber(BigInteger.ValueOf(System.Threading.Interlocked.Increment(ref serial)));
            g.SetSubjectDN(new X509Name(subject));
            g.SetIssuerDN(issuer == null ? new X509Name(subject) : issuer.Cert.SubjectDN);
            g.SetNotBefore(notBefore);
            g.SetNotAfter(notAfter);
            g.SetPublicKey(key.Public);
            if (ca) g.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            if (dns.Length > 0)
                g.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(dns.Select(n => n.StartsWith("ip:")
                    ? new GeneralName(GeneralName.IPAddress, n.Substring(3)) : new GeneralName(GeneralName.DnsName, n)).ToArray()));
            var signer = (issuer ?? new Issued { Key = key }).Key.Private;
            return new Issued { Cert = g.Generate(new Asn1SignatureFactory("SHA256WITHRSA", signer, Random)), Key = key };
        }

        /// <summary>A leaf under issuer named by subject, valid from a day ago for the given days.</summary>
        public static Issued Leaf(Issued issuer, string subject, AsymmetricCipherKeyPair key, int days, params string[] dns) {
            return Make(subject, key, issuer, false, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(days), dns);
        }
    }
}
