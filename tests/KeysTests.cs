/*
 * The request key and CSR, the private key's PEM forms, and the OAEP-protected passphrase.
 */
using System;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Xunit;

namespace RaltaLio.Tests {

    /// <summary>
    /// Works in memory only, so it needs no "Process" collection.
    /// </summary>
    public class KeysTests {

        /// <summary>
        /// CsrPem lower-cases the host, puts it in the subject CN and in one DNS subject
        /// alternative name, and signs the request with the given key. The modulus checks show that
        /// the CSR carries that same 2048-bit public key.
        /// </summary>
        [Fact]
        public void CsrNamesTheLowerCasedHostAndIsSignedByTheKey() {
            var key = Keys.NewRsa2048();
            var csr = (Pkcs10CertificationRequest)new PemReader(new StringReader(Keys.CsrPem(key, "Web-01.Example.ORG"))).ReadObject();
            Assert.True(csr.Verify());
            Assert.Equal(2048, ((RsaKeyParameters)csr.GetPublicKey()).Modulus.BitLength);
            Assert.Equal(((RsaKeyParameters)key.Public).Modulus, ((RsaKeyParameters)csr.GetPublicKey()).Modulus);
            var info = csr.GetCertificationRequestInfo();
            Assert.Equal(new[] { "web-01.example.org" }, info.Subject.GetValueList(X509Name.CN).Cast<string>());
            // The SAN sits inside the first PKCS#10 attribute, whose value is an X509Extensions
            // set. The test relies on it being attribute index 0.
            var attribute = AttributePkcs.GetInstance(info.Attributes[0]);
            var san = GeneralNames.GetInstance(X509Extensions.GetInstance(attribute.AttrValues[0]).GetExtension(X509Extensions.SubjectAlternativeName).GetParsedValue());
            var name = Assert.Single(san.GetNames());
            Assert.Equal(GeneralName.DnsName, name.TagNo);
            Assert.Equal("web-01.example.org", ((IAsn1String)name.Name).GetString());

            // A single-label name and a name containing an underscore are both refused with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => Keys.CsrPem(key, "localhost"));
            Assert.Throws<ArgumentException>(() => Keys.CsrPem(key, "a_b.example.org"));
        }

        /// <summary>
        /// ReadKey restores both halves from a plain PEM. It also reads the legacy encrypted form,
        /// whose DEK-Info header names AES-256-CBC.
        /// </summary>
        [Fact]
        public void PrivateKeyPemReadsBack() {
            var key = Certs.Key(2);
            Assert.Equal(key.Private, Keys.ReadKey(Keys.PrivateKeyPem(key.Private)).Private);
            var encrypted = Keys.LegacyEncryptedPem(key.Private, "correct horse");
            Assert.Contains("DEK-Info: AES-256-CBC", encrypted);
            var back = Keys.ReadKey(encrypted, "correct horse");
            Assert.Equal(key.Private, back.Private);
            Assert.Equal(key.Public, back.Public);

            // A wrong passphrase fails with some exception, and the type is left open. A
            // certificate PEM in place of a key gives InvalidDataException.
            Assert.ThrowsAny<Exception>(() => Keys.ReadKey(encrypted, "wrong horse"));
            Assert.Throws<InvalidDataException>(() => Keys.ReadKey(Pem.Encode(Certs.Root().Cert)));
        }

        /// <summary>
        /// Two encryptions of the same passphrase under the same key differ, so the encryption is
        /// randomised. Decrypting with a fresh Certs.Key(2) works, which shows that call returns
        /// the same key each time.
        /// </summary>
        [Fact]
        public void PassphraseRoundTripsOnlyWithItsKey() {
            string sealed_ = Keys.EncryptPassphrase(Certs.Key(2).Public, "p4ss phrase");
            Assert.NotEqual(sealed_, Keys.EncryptPassphrase(Certs.Key(2).Public, "p4ss phrase"));
            Assert.Equal("p4ss phrase", Keys.DecryptPassphrase(Certs.Key(2).Private, sealed_));
            // Certs.Key(3) is a different key, so decryption must fail.
            Assert.ThrowsAny<Exception>(() => Keys.DecryptPassphrase(Certs.Key(3).Private, sealed_));
        }

        /// <summary>
        /// The alphabet leaves out I, O, l, 0 and 1. With 200 characters, a character outside it
        /// would very likely show up. A length of 0 gives an empty string rather than an error.
        /// </summary>
        [Fact]
        public void RandomPassphraseUsesTheUnambiguousAlphabet() {
            string p = Keys.RandomPassphrase(200);
            Assert.Equal(200, p.Length);
            Assert.All(p, c => Assert.Contains(c, "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789"));
            Assert.Equal("", Keys.RandomPassphrase(0));
        }
    }
}
