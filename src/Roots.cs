/*
 * Loads a fixed set of root certificates from embedded PEM resources once, on first use of the
 * class, and hands out separate trust lists for each kind of certificate path, so each check
 * trusts only the roots meant for it. Every list getter builds a new array, so a caller that
 * changes its list leaves the others untouched. Names turns the combined roots into common names
 * for the HTTP client's trust callback.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.X509;

namespace RaltaLio {
    /// <summary>
    /// The roots this service trusts on its own, embedded as PEM resources.
    ///
    /// Let's Encrypt's ISRG roots and Sectigo's roots are trusted separately for each path, rather
    /// than the whole machine store.
    /// </summary>
    public static class Roots {

        /// <summary>
        /// These run as static initializers on first use. If any resource is missing or unreadable,
        /// the type initializer throws and the whole class becomes unusable.
        /// </summary>
        static readonly X509Certificate UserTrustRsa = Load("usertrust-rsa");
        static readonly X509Certificate SectigoR46 = Load("sectigo-public-server-r46");
        static readonly X509Certificate IsrgX1 = Load("isrg-root-x1");
        static readonly X509Certificate IsrgX2 = Load("isrg-root-x2");
        static readonly X509Certificate StagingX1 = Load("staging-pretend-pear-x1");
        static readonly X509Certificate StagingX2 = Load("staging-bogus-broccoli-x2");

        static X509Certificate Load(string name) {
            // The resource name is "Roots." plus the name plus ".crt", for example
            // Roots.isrg-root-x1.crt. Only the first certificate in the PEM text is kept.
            using (var stream = typeof(Roots).Assembly.GetManifestResourceStream("Roots." + name + ".crt")) {
                using (var reader = new StreamReader(stream)) {
                    return Pem.First(reader.ReadToEnd());
                }
            }
        }

        /// <summary>Staging roots are accepted on a staging server only.</summary>
        public static IList<X509Certificate> LetsEncrypt(bool staging) {
            // The production list is the staging list without its last two roots.
            return staging ? new[] { IsrgX1, IsrgX2, StagingX1, StagingX2 } : new[] { IsrgX1, IsrgX2 };
        }

        /// <summary>The roots a wildcard certificate may chain to: Sectigo's and ISRG's.</summary>
        public static IList<X509Certificate> Wildcard {
            get { return new[] { UserTrustRsa, SectigoR46, IsrgX1, IsrgX2 }; }
        }

        /// <summary>The roots a paid certificate may chain to: Sectigo's only.</summary>
        public static IList<X509Certificate> Paid {
            get { return new[] { UserTrustRsa, SectigoR46 }; }
        }

        /// <summary>The roots https:// toward the endpoint must verify against.</summary>
        public static IList<X509Certificate> Endpoint {
            get { return new[] { UserTrustRsa, SectigoR46, IsrgX1, IsrgX2 }; }
        }

        /// <summary>The common names of all roots, for the HTTP client's trust callback.</summary>
        public static IEnumerable<string> Names(bool staging) {
            // Every list holds the same static instances, so Distinct removes the roots shared by
            // both lists. The endpoint list would add no further name, since it holds the same
            // four roots as the wildcard list.
            return LetsEncrypt(staging).Concat(Wildcard).Distinct().Select(Pem.CommonName);
        }
    }
}
