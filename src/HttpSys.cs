/*
 * Reads the HTTP.sys certificate bindings by running netsh and parsing its text into one record
 * per address and port. It puts a binding back by deleting it and adding it again with the saved
 * hash, application ID and store. The expiry lookup checks whether a binding's hash still names a
 * certificate in the machine's personal store.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace RaltaLio
{
    /// <summary>
    /// What `netsh http` has stored for the certificate bindings, read and, when one
    /// changes, put back.
    /// </summary>
    public static class HttpSys
    {
        public sealed class Binding
        {
            /// <summary>
            /// Hash is stored in lowercase. Store may be empty, which Rebind treats as "My".
            /// </summary>
            public string IpPort, Hash, AppId, Store;
        }

        /// <summary>The two ports the Web Publishing Engine binds.</summary>
        public static readonly string[] Ports = { "0.0.0.0:443", "0.0.0.0:16000" };

        public static Dictionary<string, Binding> Read()
        {
            // The timeout is 30000 ms. The exit status is not checked; whatever Output holds is
            // parsed.
            return Parse(Processes.Run("netsh", new[] { "http", "show", "sslcert" }, 30000).Output);
        }

        /// <summary>
        /// One paragraph of `netsh http show sslcert` per binding.
        /// </summary>
        public static Dictionary<string, Binding> Parse(string output)
        {
            // Keys are compared without regard to case, and a repeated address replaces the
            // earlier entry.
            var bindings = new Dictionary<string, Binding>(StringComparer.OrdinalIgnoreCase);
            // Lines before the first address line are ignored, because current is still null.
            Binding current = null;

            foreach (var raw in output.Split('\n'))
            {
                // Lines without a colon, such as blank separators, are skipped.
                var colon = raw.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }
                var key   = raw.Substring(0, colon).Trim();
                var value = raw.Substring(colon + 1).Trim();

                if (key.Equals("IP:port", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("IP", StringComparison.OrdinalIgnoreCase))
                {
                    var ipPort = raw.Substring(raw.IndexOf(" : ", StringComparison.Ordinal) + 3).Trim();
                    current = new Binding { IpPort = ipPort };
                    bindings[ipPort] = current;
                }
                else if (key.Equals("Hostname", StringComparison.OrdinalIgnoreCase)
                         || key.Equals("Central Certificate Store", StringComparison.OrdinalIgnoreCase))
                {
                    // A hostname (SNI) or central-store binding is not kept, and its lines must not
                    // reach the address binding before it.
                    current = null;
                }
                else if (current != null && key.Equals("Certificate Hash", StringComparison.OrdinalIgnoreCase))
                {
                    // The hash is lowercased so that stored hashes compare equal whatever case
                    // netsh prints.
                    current.Hash = value.ToLowerInvariant();
                }
                else if (current != null && key.Equals("Application ID", StringComparison.OrdinalIgnoreCase))
                {
                    current.AppId = value;
                }
                else if (current != null && key.Equals("Certificate Store Name", StringComparison.OrdinalIgnoreCase))
                {
                    current.Store = value;
                }
            }
            return bindings;
        }

        public static bool Rebind(Binding b)
        {
            // The binding is deleted first, because add does not replace an existing binding. The
            // delete's result is ignored, so a port with no binding still goes on to the add.
            Processes.Run("netsh", new[] { "http", "delete", "sslcert", "ipport=" + b.IpPort }, 30000);
            var r = Processes.Run("netsh",
                                  new[] { "http", "add", "sslcert", "ipport=" + b.IpPort, "certhash=" + b.Hash,
                                          "appid=" + b.AppId, "certstorename=" + (String.IsNullOrEmpty(b.Store) ? "My" : b.Store) },
                                  30000);
            // Only the outcome of the add is reported.
            return r.Ok;
        }

        /// <summary>The expiry of the certificate a binding names, or null if it is no longer in the store.</summary>
        public static DateTime? NotAfterUtc(string hash)
        {
            if (String.IsNullOrEmpty(hash))
            {
                return null;
            }
            // Looks in the local machine's personal store. The lookup passes validOnly false, so
            // expired or untrusted certificates are still found.
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, hash, false);
                // The first match is used. Its NotAfter is in local time and is converted to UTC.
                return found.Count > 0 ? found[0].NotAfter.ToUniversalTime() : null;
            }
            finally
            {
                // The store is closed in finally, so it is released even when the lookup throws.
                store.Close();
            }
        }
    }
}
