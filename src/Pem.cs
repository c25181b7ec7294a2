/*
 * Parses, encodes and inspects X.509 certificates with BouncyCastle. Certificates pulls every
 * block out of PEM text and Encode writes certificates back. The hash, name and date helpers each
 * read one certificate, and the name checks build on CommonName and DnsNames. ChainsTo walks from
 * a leaf through the given intermediates to one of the given roots, calling ValidAt and SignedBy
 * at every step. Nothing here keeps state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace RaltaLio {

// The certificate handling: reading PEM, fingerprints, names, dates and chain checks.
public static class Pem {
    /// <summary>
    /// Compared with the whole first CN, ignoring case, by IsNorlanorWildcard only.
    /// </summary>
    public const string WildcardName = "*.norlanor.com";
    /// <summary>
    /// The lazy .*? makes each match a single block, and Singleline lets it cross line breaks; any
    /// text between blocks is ignored.
    /// </summary>
    private static readonly Regex CertRx = new Regex(@"-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", RegexOptions.Singleline);

    // Every certificate in a PEM stream, in order.
    public static List<X509Certificate> Certificates(string pem) {
        List<X509Certificate> found = new List<X509Certificate>();
        if (string.IsNullOrEmpty(pem)) return found;
        X509CertificateParser parser = new X509CertificateParser();
        foreach (Match m in CertRx.Matches(pem)) {
            // Whitespace, line breaks included, is stripped before decoding; bad base64 throws
            // FormatException and bad DER throws from the parser, so one broken block fails the
            // whole call.
            byte[] der = Convert.FromBase64String(Regex.Replace(m.Groups[1].Value, @"\s", ""));
            found.Add(parser.ReadCertificate(der));
        }
        return found;
    }

    public static X509Certificate First(string pem) {
        // A parse failure becomes null, and so does input with no certificate.
        try { return Certificates(pem).FirstOrDefault(); } catch { return null; }
    }

    public static X509Certificate FromDer(byte[] der) {
        return new X509CertificateParser().ReadCertificate(der);
    }

    // 64-column base64 between the markers, LF line endings.
    public static string Encode(X509Certificate c) {
        string b64 = Convert.ToBase64String(c.GetEncoded());
        StringBuilder s = new StringBuilder("-----BEGIN CERTIFICATE-----\n");
        // Lines of 64 base64 characters with a shorter last one: a 1000-character encoding gives
        // 15 full lines and one line of 40.
        for (int i = 0; i < b64.Length; i += 64) s.Append(b64, i, Math.Min(64, b64.Length - i)).Append('\n');
        return s.Append("-----END CERTIFICATE-----\n").ToString();
    }

    public static string Encode(IEnumerable<X509Certificate> certs) {
        return string.Concat(certs.Select(Encode));
    }

    public static string Sha1(X509Certificate c) {
        // Hashes the DER encoding; Hex gives 40 uppercase digits for SHA-1 and 64 for SHA-256.
        using (SHA1 h = SHA1.Create()) return Hex(h.ComputeHash(c.GetEncoded()));
    }

    public static string Sha256(X509Certificate c) {
        using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(c.GetEncoded()));
    }

    public static string Hex(byte[] bytes) {
        // Two uppercase hex digits per byte, with no separators.
        return string.Concat(bytes.Select(b => b.ToString("X2")));
    }

    // The first CN entry.
    public static string CommonName(X509Certificate c) {
        // Returns the first CN value in the subject; a subject without a CN gives null.
        foreach (string cn in c.SubjectDN.GetValueList(X509Name.CN).Cast<string>()) return cn;
        return null;
    }

    // The dNSName SANs.
    public static List<string> DnsNames(X509Certificate c) {
        List<string> names = new List<string>();
        Asn1OctetString ext = c.GetExtensionValue(X509Extensions.SubjectAlternativeName);
        if (ext == null) return names;
        // Only dNSName entries are kept, lowercased so they compare with lowercased hostnames; IP,
        // email and other kinds are skipped, and a certificate with no SAN extension gives an
        // empty list.
        GeneralNames gns = GeneralNames.GetInstance(Org.BouncyCastle.X509.Extension.X509ExtensionUtilities.FromExtensionValue(ext));
        foreach (GeneralName g in gns.GetNames())
            if (g.TagNo == GeneralName.DnsName) names.Add(((IAsn1String)g.Name).GetString().ToLowerInvariant());
        return names;
    }

    public static DateTime NotAfterUtc(X509Certificate c) {
        // SpecifyKind only relabels the value as UTC; it does not convert the time.
        return DateTime.SpecifyKind(c.NotAfter, DateTimeKind.Utc);
    }

    // The timestamp's iso form: 2017-05-05T12:34:56+00:00.
    public static string Iso(DateTime utc) {
        // The apostrophes make T a literal, and zzz on a zero offset writes +00:00.
        return new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToString("yyyy-MM-dd'T'HH:mm:sszzz");
    }

    public static bool IsNorlanorWildcard(X509Certificate c) {
        // Only the first CN counts and SAN entries are not consulted, so a certificate that names
        // the wildcard only in a SAN does not match.
        return c != null && string.Equals(CommonName(c), WildcardName, StringComparison.OrdinalIgnoreCase);
    }

    // Whether any of the certificate's names - every CN and every DNS name together - is a service name.
    public static bool NamesNorlanor(X509Certificate c) {
        List<string> names = new List<string>();
        // Every CN value is gathered here, not just the first one as in CommonName.
        foreach (string cn in c.SubjectDN.GetValueList(X509Name.CN).Cast<string>()) names.Add(cn);
        names.AddRange(DnsNames(c));
        return names.Any(IsNorlanorName);
    }

    // The service's domain or any name under it.
    public static bool IsNorlanorName(string name) {
        // Surrounding whitespace and a trailing dot are dropped and case is folded, so a fully
        // qualified name ending in a dot still matches; the suffix check includes the leading dot,
        // so a name that merely ends in the same letters does not.
        string n = (name ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        return n == "norlanor.com" || n.EndsWith(".norlanor.com", StringComparison.Ordinal);
    }

    // Issued by Let's Encrypt, with hostname among its DNS names.
    public static bool IsLetsEncryptFor(X509Certificate c, string hostname) {
        if (c == null || string.IsNullOrEmpty(hostname)) return false;
        // All of the issuer's O values are joined and searched as a substring, ignoring case.
        string issuerOrg = string.Join(" ", c.IssuerDN.GetValueList(X509Name.O).Cast<string>());
        // The hostname is lowercased to match DnsNames; the CN is not consulted.
        return issuerOrg.IndexOf("Let's Encrypt", StringComparison.OrdinalIgnoreCase) >= 0
            && DnsNames(c).Contains(hostname.ToLowerInvariant());
    }

    // leaf -> .. -> a carried root: every link valid now and signed by the next one.
    public static bool ChainsTo(X509Certificate leaf, IList<X509Certificate> chain, IList<X509Certificate> roots,
                                DateTime nowUtc, out string why) {
        why = null;
        // Only the leaf's dates are checked; its own basic constraints are not.
        if (!ValidAt(leaf, nowUtc)) { why = "leaf not valid now"; return false; }
        X509Certificate cur = leaf;
        // At each level the roots are tried before the intermediates, so a root that signed cur
        // ends the walk at once; 8 levels are examined, which allows up to 7 intermediates between
        // leaf and root.
        for (int depth = 0; depth < 8; depth++) {
            foreach (X509Certificate r in roots)
                if (cur.IssuerDN.Equivalent(r.SubjectDN) && ValidAt(r, nowUtc) && SignedBy(cur, r))
                    return true;
            X509Certificate up = null;
            foreach (X509Certificate i in chain)
                if (!i.Equals(cur) && cur.IssuerDN.Equivalent(i.SubjectDN)
                    && i.GetBasicConstraints() >= 0 && ValidAt(i, nowUtc) && SignedBy(cur, i)) { up = i; break; }
            if (up == null) { why = "no path from " + cur.SubjectDN + " to a carried root"; return false; }
            cur = up;
        }
        // Reached after 8 levels without a root, which also stops a loop of certificates that sign
        // each other.
        why = "chain too long";
        return false;
    }

    private static bool ValidAt(X509Certificate c, DateTime nowUtc) {
        // Both ends are inclusive; DateTime comparison ignores Kind, so nowUtc must already be
        // UTC.
        return c.NotBefore <= nowUtc && nowUtc <= c.NotAfter;
    }

    private static bool SignedBy(X509Certificate c, X509Certificate issuer) {
        // Any exception from verification, a key of the wrong type included, counts as not signed.
        try { c.Verify(issuer.GetPublicKey()); return true; } catch { return false; }
    }
}
} // namespace RaltaLio
