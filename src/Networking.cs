/*
 * Drives Windows services through sc.exe and, built on that, moves certificate management between
 * the customer and the updater. ServiceControl works on this updater's own service, and
 * WindowsService on any service by name, reading the state out of sc.exe's text. Management keeps
 * the choice in a registry flag that is read without the lock. Handing over sets the flag,
 * disables the service and stops it, and only then sweeps validation files under MachineLock.
 * Taking back runs TakeBack under the lock, and only then clears the flag and re-enables the
 * service.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RaltaLio
{
    public static class ServiceControl
    {
        public const string Name = "RaltaLio";
        /// <summary>
        /// The full path under the system directory is used, so the lookup does not depend on PATH.
        /// </summary>
        static string Sc { get { return Path.Combine(Environment.SystemDirectory, "sc.exe"); } }

        // Whether the service is registered on this machine at all.
        public static bool Exists { get { return Processes.Run(Sc, new[] { "query", Name }, 30000).Ok; } }

        public static bool Running
        {
            // A plain substring test on all of sc.exe's output; a failed query gives false unless
            // its text contains RUNNING.
            get { return Processes.Run(Sc, new[] { "query", Name }, 30000).Output.Contains("RUNNING"); }
        }

        // "Automatic" in the sense that Windows starts it after a boot.
        public static void SetAutomatic(bool auto)
        {
            // sc.exe needs "start=" and its value as two separate arguments.
            var r = Processes.Run(Sc, new[] { "config", Name, "start=", auto ? "auto" : "disabled" }, 30000);
            Log.Info($"service start type {(auto ? "automatic" : "disabled")}{(r.Ok ? "" : " FAILED: " + r.Output.Trim())}");
        }

        // Tells the service to stop and waits until sc.exe reports it stopped or no longer answers.
        public static bool Stop(TimeSpan wait)
        {
            // The stop command's result is ignored; the polling below decides. Each query can take
            // up to 30 s, so the loop can overrun the wait.
            Processes.Run(Sc, new[] { "stop", Name }, 30000);
            var deadline = DateTime.UtcNow + wait;
            while (DateTime.UtcNow < deadline)
            {
                var r = Processes.Run(Sc, new[] { "query", Name }, 30000);
                // A query that fails, for example for a service that no longer exists, counts as
                // stopped.
                if (r.Output.Contains("STOPPED") || !r.Ok) return true;
                System.Threading.Thread.Sleep(2000);
            }
            return false;
        }

        // Best effort: a service that is already running (1056) is not a failure here.
        public static void Start()
        {
            var r = Processes.Run(Sc, new[] { "start", Name }, 30000);
            // Logs "service started" on success or 1056, and otherwise "service start FAILED: "
            // followed by sc.exe's text.
            Log.Info($"service start{(r.Ok || r.Output.Contains("1056") ? "ed" : " FAILED: " + r.Output.Trim())}");
        }
    }

    /// <summary>
    /// Queries, starts and stops any service by name through sc.exe.
    /// </summary>
    public static class WindowsService
    {
        static string Sc { get { return Path.Combine(Environment.SystemDirectory, "sc.exe"); } }

        // The state sc.exe reports, or null when there is no such service.
        public static string State(string name)
        {
            var r = Processes.Run(Sc, new[] { "query", name }, 30000);
            // A failing query returns null rather than parsing error text.
            return r.Ok ? ParseState(r.Output) : null;
        }

        public static string ParseState(string scQueryOutput)
        {
            // From a line such as "STATE : 4 RUNNING" this yields "RUNNING"; no match yields null.
            var m = Regex.Match(scQueryOutput ?? "", @"STATE\s*:\s*\d+\s+(\w+)");
            return m.Success ? m.Groups[1].Value : null;
        }

        public static bool Stop(string name, TimeSpan wait) { return Change(name, "stop", "STOPPED", wait); }
        public static bool Start(string name, TimeSpan wait) { return Change(name, "start", "RUNNING", wait); }

        static bool Change(string name, string verb, string target, TimeSpan wait)
        {
            // A service already in the target state needs no command and no wait.
            if (State(name) == target) return true;
            var r = Processes.Run(Sc, new[] { verb, name }, 30000);
            Log.Info($"sc {verb} \"{name}\": exit {r.Exit}");
            var deadline = DateTime.UtcNow + wait;
            while (DateTime.UtcNow < deadline)
            {
                if (State(name) == target) return true;
                System.Threading.Thread.Sleep(2000);
            }
            return false;
        }
    }

    /// <summary>
    /// Ending SSL support is a decision, and everything off the happy path goes through here in the
    /// same order: record the choice and turn automatic start off first, then the service. A
    /// service that will not stop is disabled and the domain-validation files still have to go.
    /// </summary>
    public static class Management
    {
        // What dies with it is the files it placed on this server's web site: the kit at
        // .well-known\pki-validation is deleted when it stops.
        const string ValidationFilesWhenStopped =
            @"The domain-validation files it placed on this server's web site (.well-known\pki-validation) are deleted when it stops.";

        // Which of the two states the customer chose, persisted in the registry so that the
        // service, the watchdog and a console can all read it without holding the machine lock.
        public static bool CustomerManaged
        {
            // The 64-bit view is opened so a 32-bit process reads the same key as a 64-bit one.
            get
            {
                try
                {
                    using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey sub = k.OpenSubKey(Config.KeyPath))
                        return sub?.GetValue("CustomerManaged") is int v && v != 0;
                }
                catch { return false; }    // registry not readable: treat as not set
            }
            // Writes 1, or deletes the value, so a missing value and zero both read as false.
            private set
            {
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey sub = k.CreateSubKey(Config.KeyPath))
                {
                    if (value) sub.SetValue("CustomerManaged", 1, RegistryValueKind.DWord);
                    else sub.DeleteValue("CustomerManaged", false);
                }
            }
        }

        // Returns "" when the service stopped and the files that prove the domain's ownership are
        // gone, and says what is left and where to look otherwise.
        public static string HandToCustomer(Paths paths)
        {
            CustomerManaged = true;                        // first: nothing reads here again
            ServiceControl.SetAutomatic(false);
            // Twenty minutes is the longest a request can take.
            if (!ServiceControl.Stop(TimeSpan.FromMinutes(20)))
            {
                // Reached only when the stop failed, so the lock is waited for just 30 s. The bool
                // result is boxed so that null can still mean the lock was not obtained.
                var removed = MachineLock.Run<object>(TimeSpan.FromSeconds(30), () =>
                {
                    var u = new Updater(paths, Config.Load(), null, Imds.Machine);
                    bool sweep = u.RemoveAllValidation("customer-managed", false);
                    u.Save();
                    return sweep;
                });
                string warning = "The NorlaNor SSL Updater service did not stop. It is disabled and will not start" +
                    " again; restart Windows to stop it now.";
                // Three endings: the lock was not obtained (the files go when the service stops),
                // the sweep succeeded (no extra text), or the sweep left a file (where to find its
                // name).
                return warning + (removed == null ? " " + ValidationFilesWhenStopped : (removed is bool swept && swept ? "" : " " + ValidationFilesLeft(paths)));
            }
            // The service is stopped; a null from the lock means another holder kept it past two
            // minutes, and the long message is returned instead.
            return MachineLock.Run(TimeSpan.FromMinutes(2), () =>
            {
                var u = new Updater(paths, Config.Load(), null, Imds.Machine);
                return u.HandOverToCustomer() ? "" : ValidationFilesLeft(paths);
            }) ?? "The NorlaNor SSL Updater service is stopped and disabled, but its data was in use, so NorlaNor has not been" +
                " told and the domain-validation files it placed on this server's web site (.well-known\\pki-validation) were not deleted." +
                " Choose \"I'll manage my SSL\" again in a few minutes.";
        }

        static string ValidationFilesLeft(Paths paths)
        {
            return "A domain-validation file it placed on this server's web site (.well-known\\pki-validation) could not be" +
                   " deleted; the log in " + paths.Logs + " names it.";
        }

        // Taking SSL support back is the other direction: only ever an explicit, confirmed action.
        public static void NorlanorManages(Paths paths)
        {
            // The flag is cleared only once the take-back has run under the lock. When the lock is
            // not obtained, or the take-back throws, it stays set and nothing is turned back on, so
            // choosing again does the take-back.
            if (CustomerManaged)
            {
                if (MachineLock.Run(TimeSpan.FromMinutes(2), () =>
                {
                    var u = new Updater(paths, Config.Load(), null, Imds.Machine);
                    u.TakeBack();
                    CustomerManaged = false;
                    return "";
                }) == null) return;
            }
            // Without a registered service there is nothing to set back on.
            if (!ServiceControl.Exists) return;
            // Runs whether or not the flag was set, so this also brings a stopped, disabled
            // service back.
            ServiceControl.SetAutomatic(true);
            if (!ServiceControl.Running) ServiceControl.Start();
        }
    }
}
