/*
 * Reads the endpoint address and the staging flag from the 64-bit HKLM view and keeps the defaults
 * for anything missing, invalid or unreadable.
 */
using System;
using Microsoft.Win32;

namespace RaltaLio
{
    /// <summary>
    /// Where the updater talks, and whether it uses the staging issuer. Machine-wide, read from
    /// the registry, with defaults when nothing is set. Nothing here is a secret.
    /// </summary>
    public sealed class Config
    {
        public const string DefaultEndpoint = "https://my.hosting.example/whmcs-integrator/sslupdater/filemakerserverhosting/";
        public const string KeyPath = @"SOFTWARE\NorlaNor\SSLUpdater";

        public string Endpoint = DefaultEndpoint;
        public bool Staging;

        public static Config Load()
        {
            var c = new Config();
            try
            {
                using (RegistryKey m = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = m.OpenSubKey(KeyPath))
                {
                    if (k == null) return c;
                    var e = k.GetValue("Endpoint") as string;
                    if (e != null && e.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        c.Endpoint = e.EndsWith("/") ? e : e + "/";
                    // Only a nonzero DWORD turns staging on; a string or another value type leaves
                    // it off.
                    c.Staging = k.GetValue("Staging") is int v && v != 0;
                }
            }
            catch (Exception ex) { Log.Warn("config unreadable, using defaults: " + ex.Message); }
            return c;
        }
    }
}
