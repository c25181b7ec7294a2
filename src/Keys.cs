/*
 * Creates and reads the RSA key material for a certificate request and protects passphrases with
 * it. NewRsa2048 makes the pair, CsrPem signs a PKCS#10 request with it, and PrivateKeyPem or
 * LegacyEncryptedPem store its private half; ReadKey turns either PEM back into a pair. The public
 * half encrypts a passphrase with OAEP, the private half decrypts it, and Matches ties an issued
 * certificate back to the key. All randomness comes from one shared SecureRandom, and all PEM text
 * leaves through Write with LF line endings.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace RaltaLio {

// Key generation and CSR creation: RSA 2048, a CSR whose SAN is just the hostname.
public static class Keys {
    private static readonly SecureRandom Random = new SecureRandom();
    /// <summary>
    /// Lowercase only, which is why CsrPem lowercases first; at least two dot-separated labels,
    /// each starting and ending with a letter or digit with hyphens allowed inside, e.g.
    /// web-01.example.org passes while localhost, -a.example.org and a_b.example.org fail; no
    /// length limit is checked.
    /// </summary>
    private static readonly Regex HostRx = new Regex(@"^[a-z0-9]([a-z0-9-]*[a-z0-9])?(\.[a-z0-9]([a-z0-9-]*[a-z0-9])?)+$");

    public static AsymmetricCipherKeyPair NewRsa2048() {
        RsaKeyPairGenerator g = new RsaKeyPairGenerator();
        // Public exponent 65537 (0x10001), a 2048-bit modulus and a prime-test certainty of 100.
        g.Init(new RsaKeyGenerationParameters(Org.BouncyCastle.Math.BigInteger.ValueOf(0x10001), Random, 2048, 100));
        return g.GenerateKeyPair();
    }

    // CSR for hostname (forced lower case, and checked to be a hostname).
    public static string CsrPem(AsymmetricCipherKeyPair key, string hostname) {
        string host = (hostname ?? "").ToLowerInvariant();
        if (!HostRx.IsMatch(host))
            throw new ArgumentException("not a hostname: " + hostname);
        // The SAN goes into a PKCS#9 extensionRequest attribute, the standard way a CSR asks for
        // extensions; it is non-critical and holds the single dNSName.
        X509ExtensionsGenerator ext = new X509ExtensionsGenerator();
        ext.AddExtension(X509Extensions.SubjectAlternativeName, false,
            new GeneralNames(new GeneralName(GeneralName.DnsName, host)));
        AttributePkcs extensions = new AttributePkcs(
            PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(ext.Generate()));
        // The subject CN repeats the hostname, and the request is signed with SHA-256 and RSA by
        // the private key whose public half it carries.
        Pkcs10CertificationRequest csr = new Pkcs10CertificationRequest(
            new Asn1SignatureFactory("SHA256WITHRSA", key.Private, Random),
            new X509Name("CN=" + host),
            key.Public,
            new DerSet(extensions));
        return Write(csr);
    }

    public static string PrivateKeyPem(AsymmetricKeyParameter privateKey) {
        return Write(privateKey);     // unencrypted
    }

    /// <summary>
    /// Writes the traditional OpenSSL encrypted form, with Proc-Type and DEK-Info headers, rather
    /// than PKCS#8; passphrase must not be null, since ToCharArray is called on it.
    /// </summary>
    public static string LegacyEncryptedPem(AsymmetricKeyParameter privateKey, string passphrase) {
        return Write(new MiscPemGenerator(privateKey, "AES-256-CBC", passphrase.ToCharArray(), Random));
    }

    // A PEM private key, unencrypted or with the passphrase; an RSA private key alone is completed into a pair.
    public static AsymmetricCipherKeyPair ReadKey(string pem, string passphrase = null) {
        using (StringReader sr = new StringReader(pem)) {
            // A null passphrase gives the reader no password finder, which suits an unencrypted
            // PEM.
            PemReader r = new PemReader(sr, passphrase == null ? null : new Password(passphrase));
            object o = r.ReadObject();
            // The traditional RSA PRIVATE KEY form reads as a pair; a PKCS#8 key reads as private
            // parameters alone, and its CRT form already holds the modulus and public exponent
            // needed to rebuild the public half.
            if (o is AsymmetricCipherKeyPair pair) return pair;
            if (o is RsaPrivateCrtKeyParameters crt) return new AsymmetricCipherKeyPair(
                new RsaKeyParameters(false, crt.Modulus, crt.PublicExponent), crt);
            // Anything else, such as a certificate, a public key or text with no PEM block, ends
            // here.
            throw new InvalidDataException("not a private key: " + (o == null ? "nothing" : o.GetType().Name));
        }
    }

    // RSAES-OAEP, SHA-256.
    public static string DecryptPassphrase(AsymmetricKeyParameter privateKey, string base64) {
        // SHA-256 for both the OAEP hash and MGF1, with an empty label; EncryptPassphrase uses the
        // same settings, and any difference makes decryption fail.
        OaepEncoding oaep = new OaepEncoding(
            new RsaEngine(), new Sha256Digest(), new Sha256Digest(), null);
        oaep.Init(false, privateKey);
        // The ciphertext must be one RSA block, 256 bytes for a 2048-bit key; bad base64 throws
        // FormatException.
        byte[] cipher = Convert.FromBase64String(base64);
        return Encoding.UTF8.GetString(oaep.ProcessBlock(cipher, 0, cipher.Length));
    }

    // The counterpart.
    public static string EncryptPassphrase(AsymmetricKeyParameter publicKey, string passphrase) {
        OaepEncoding oaep = new OaepEncoding(
            new RsaEngine(), new Sha256Digest(), new Sha256Digest(), null);
        // The random source makes every encryption differ, so the same passphrase gives different
        // base64 each time.
        oaep.Init(true, new ParametersWithRandom(publicKey, Random));
        // One block holds at most k - 2*32 - 2 bytes of UTF-8, which is 190 bytes for a 2048-bit
        // key; a longer passphrase cannot be encrypted.
        byte[] plain = Encoding.UTF8.GetBytes(passphrase);
        return Convert.ToBase64String(oaep.ProcessBlock(plain, 0, plain.Length));
    }

    // The certificate goes with the key only if both carry the same RSA public key.
    public static bool Matches(AsymmetricKeyParameter publicKey, X509Certificate cert) {
        RsaKeyParameters a = publicKey as RsaKeyParameters;
        RsaKeyParameters b = cert.GetPublicKey() as RsaKeyParameters;
        // A non-RSA key on either side gives false rather than an exception.
        return a != null && b != null && a.Modulus.Equals(b.Modulus) && a.Exponent.Equals(b.Exponent);
    }

    public static string RandomPassphrase(int length) {
        // 57 characters, leaving out the look-alikes I, O, l, 0 and 1; each character adds about
        // 5.8 bits, so 20 characters give about 117 bits.
        const string alpha = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
        char[] s = new char[length];
        // A length of zero gives an empty string; a negative length throws when the array is
        // created.
        for (int i = 0; i < length; i++) s[i] = alpha[Random.Next(alpha.Length)];
        return new string(s);
    }

    private static string Write(object o) {
        using (StringWriter sw = new StringWriter()) {
            PemWriter w = new PemWriter(sw);
            // A generator goes through its own overload so that the encrypted form it builds is
            // written; any other object is encoded according to its type.
            if (o is Org.BouncyCastle.Utilities.IO.Pem.PemObjectGenerator g) w.WriteObject(g);
            else w.WriteObject(o);
            // Flushed before the text is taken, so nothing stays buffered.
            w.Writer.Flush();
            // Normalised to \n line endings.
            return sw.ToString().Replace("\r\n", "\n");
        }
    }

    /// <summary>
    /// Supplies the passphrase to the PEM reader when it asks for one while decrypting.
    /// </summary>
    private sealed class Password : IPasswordFinder {
        private readonly string value;
        public Password(string value) { this.value = value; }
        public char[] GetPassword() { return value.ToCharArray(); }
    }
}
} // namespace RaltaLio
