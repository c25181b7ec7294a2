/*
 * Runs the library against the stand-ins in stubs/: puts sc.exe, netsh and the stand-ins' state
 * folders into the environment for one test, starts the Python servers on free local ports, and
 * keeps the registry and the environment as they were found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace RaltaLio.Tests {

    /// <summary>Environment variables set for one test and put back afterwards.</summary>
    public sealed class Env : IDisposable {
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();

        public Env Set(string name, string value) {
            if (!saved.ContainsKey(name)) saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
            return this;
        }

        /// <summary>The stand-ins on PATH, each with a fresh state folder.</summary>
        public static Env Stubs() {
            return new Env().Set("PATH", Server.Folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"))
                .Set("SC_STATE_DIR", Temp.Folder()).Set("NETSH_STATE_DIR", Temp.Folder()).Set("FMSADMIN_STATE_DIR", Temp.Folder());
        }

        public void Dispose() { foreach (var kv in saved) Environment.SetEnvironmentVariable(kv.Key, kv.Value); }
    }

    /// <summary>A key of the 64-bit HKLM view, put back as it was found: removed if it was not there.</summary>
    public sealed class RegistryScope : IDisposable {
        readonly string path;
        readonly Dictionary<string, object> values;

        public RegistryScope(string path) {
            this.path = path;
            using (var k = Open(false)) values = k?.GetValueNames().ToDictionary(n => n, n => k.GetValue(n));
        }

        public RegistryKey Open(bool write) {
            using (var m = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                return write ? m.CreateSubKey(path) : m.OpenSubKey(path);
        }

        public void Dispose() {
            using (var m = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                if (values == null) { m.DeleteSubKeyTree(path, false); return; }
                using (var k = m.CreateSubKey(path)) {
                    foreach (var n in k.GetValueNames().Where(n => !values.ContainsKey(n))) k.DeleteValue(n);
                    foreach (var kv in values) k.SetValue(kv.Key, kv.Value);
                }
            }
        }
    }

    /// <summary>One of the Python stand-ins, listening on 127.0.0.1 until disposed.</summary>
    public sealed class Server : IDisposable {
        /// <summary>The stand-ins' folder, found above the tests' output folder.</summary>
        public static readonly string Folder = Up(AppDomain.CurrentDomain.BaseDirectory);
        public const string InstanceId = "i-0123456789abcdef0";

        readonly Process process;
        public readonly string Url;

        public Server(string script, params string[] args) {
            process = Process.Start(new ProcessStartInfo("python3", string.Join(" ", new[] { Path.Combine(Folder, script) }.Concat(args).Select(Processes.Quote))) {
                UseShellExecute = false, RedirectStandardOutput = true,
            });
            Url = process.StandardOutput.ReadLine();
        }

        /// <summary>imds.py with the tests' instance id, or the id given.</summary>
        public static Server Imds(string id = InstanceId, bool v2Only = false) {
            return v2Only ? new Server("imds.py", "--instance-id", id, "--v2-only") : new Server("imds.py", "--instance-id", id);
        }

        public void Dispose() {
            try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { }
            process.Dispose();
        }

        static string Up(string dir) {
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return Path.Combine(dir, "stubs");
        }
    }
}
