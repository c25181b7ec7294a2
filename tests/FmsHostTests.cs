/*
 * FileMaker Server found through the registry, and its admin tool run through the fmsadmin
 * stand-in in stubs/FileMaker Server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace RaltaLio.Tests {

    /// <summary>
    /// In the "Process" collection because it writes HKLM keys and starts processes.
    /// </summary>
    [Collection("Process")]
    public class FmsHostTests {

        static readonly string Install = Path.Combine(Server.Folder, "FileMaker Server");

        /// <summary>Registers the stand-in's installation under HKLM, as FileMaker Server's installer does.</summary>
        static RegistryScope Registered(string install = null) {
            var scope = new RegistryScope(@"SOFTWARE\FileMaker");
            using (var k = scope.Open(true))
            using (var s = k.CreateSubKey(@"FileMaker Server\21.0\Services")) s.SetValue("InstallLocation", install ?? Install);
            return scope;
        }

        /// <summary>An installation of the tests' own in a temporary folder, holding the given files.</summary>
        static string Installed(params string[] files) {
            // Every installation gets an empty Database Server/fmsadmin.exe, besides the files
            // named.
            string root = Temp.Folder();
            foreach (var f in files.Concat(new[] { "Database Server/fmsadmin.exe" })) {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, f)));
                File.WriteAllText(Path.Combine(root, f), "");
            }
            return root;
        }

        /// <summary>
        /// One Event.log line: the time with milliseconds and offset, then level, code, host and
        /// message, separated by tabs.
        /// </summary>
        static string Line(DateTimeOffset t, int code, string message) {
            return t.ToString("yyyy-MM-dd HH:mm:ss.fff zzz") + "\tInformation\t" + code + "\tfms.example.org\t" + message + "\n";
        }

        /// <summary>
        /// A fixed Now makes every time in the busy checks relative to one known instant.
        /// </summary>
        static readonly DateTimeOffset Now = new DateTimeOffset(2026, 12, 18, 12, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// Parses each line and passes true for a log that reaches back a full day. The zone is
        /// UTC, so the times in the schedule messages read as written.
        /// </summary>
        static string Busy(TimeSpan? dueWithin, params string[] lines) {
            return FmsHost.BackupBusy(lines.Select(FmsHost.ParseEvent), true, Now, dueWithin, TimeZoneInfo.Utc);
        }

        [Fact]
        public void LocateFindsTheRegisteredInstallation() {
            using (Registered()) {
                var host = FmsHost.Locate();
                // Root comes back with a trailing backslash added to the registered path.
                Assert.Equal(Install + "\\", host.Root);
                Assert.True(File.Exists(host.FmsAdminExe));
            }
            // Once the scope is disposed, the registration is gone and Locate finds nothing.
            Assert.Null(FmsHost.Locate());
        }

        [Fact]
        public void AdminRunsFmsadmin() {
            using (Env.Stubs())
            using (Registered()) {
                // The admin tool reads its account, clients and running files from this folder, so
                // the test controls what it answers.
                string state = Environment.GetEnvironmentVariable("FMSADMIN_STATE_DIR");
                File.WriteAllText(Path.Combine(state, "account"), "admin\nsecret pw\n");
                File.WriteAllText(Path.Combine(state, "clients"), "Alice 10.0.0.5\nBob 10.0.0.6\n");
                File.WriteAllText(Path.Combine(state, "running"), "");
                var host = FmsHost.Locate();

                // The output is passed as the assert message, so a failure shows what the tool
                // said.
                var r = host.Admin(new Credentials { User = "admin", Password = "secret pw" }, 30000, "list", "clients");
                Assert.True(r.Ok, r.Output);
                Assert.Equal(2, FmsHost.CountClients(r.Output));

                // The refusal names "Access", so a password of that word shows the masking.
                r = host.Admin(new Credentials { User = "admin", Password = "Access" }, 30000, "list", "clients");
                Assert.True(FmsHost.Refused(r));
                Assert.Contains("***", r.Output);
                Assert.DoesNotContain("Access", r.Output);

                // With the running file removed, the result must count as not running, and not as
                // a refused login.
                File.Delete(Path.Combine(state, "running"));
                r = host.Admin(new Credentials { User = "admin", Password = "secret pw" }, 30000, "list", "clients");
                Assert.True(FmsHost.NotRunning(r));
                Assert.False(FmsHost.Refused(r));
            }
        }

        [Fact]
        public void VersionAndCertificateOfTheInstallation() {
            string root = Installed("CStore/serverCustom.pem");
            var cert = Certs.Root().Cert;
            File.WriteAllText(Path.Combine(root, "CStore", "serverCustom.pem"), Pem.Encode(cert));
            string assembly = typeof(FactAttribute).Assembly.Location;
            // A copy of the test framework's own assembly serves as fmserver.exe, so its product
            // version is known in advance.
            File.Copy(assembly, Path.Combine(root, "Database Server", "fmserver.exe"));
            using (Registered(root)) {
                var host = FmsHost.Locate();
                Assert.Equal(FileVersionInfo.GetVersionInfo(assembly).ProductVersion, host.Version);
                Assert.Equal(cert, host.CStoreCertificate());
                File.Delete(Path.Combine(root, "CStore", "serverCustom.pem"));
                // Once serverCustom.pem is deleted, CStoreCertificate gives null rather than
                // throwing.
                Assert.Null(host.CStoreCertificate());
            }
        }

        [Fact]
        public void ProcessesNamedFmserver() {
            string exe = Path.Combine(Temp.Folder(), "fmserver");
            // The copy's name makes the process show up as fmserver, and sleep keeps it alive
            // during the checks.
            File.Copy("/bin/sleep", exe);
            Assert.False(FmsHost.DatabaseServerRunning);
            Assert.Null(FmsHost.Started("fmserver"));
            // Two seconds of slack either side cover clock granularity in the start-time check.
            var before = DateTime.Now.AddSeconds(-2);
            using (var p = Process.Start(exe, "30")) {
                try {
                    Assert.True(FmsHost.DatabaseServerRunning);
                    Assert.InRange(FmsHost.Started("fmserver").Value, before, DateTime.Now.AddSeconds(2));
                } finally { p.Kill(); p.WaitForExit(); }
            }
        }

        [Fact]
        public void TheAnswersOfFmsadmin() {
            // The header is not counted, nor is a line holding only a number. The two lines with a
            // number and then a name count, giving 2.
            Assert.Equal(2, FmsHost.CountClients("Client ID  User Name\r\n  1  Alice host\r\n12\tBob\r\n42\r\n\r\n"));
            // Exit 9 alone counts as refused, as does exit 1 with "Error: 9" in the output;
            // "Error: 958" does not.
            Assert.True(FmsHost.Refused(new RunResult { Exit = 9 }));
            Assert.True(FmsHost.Refused(new RunResult { Exit = 1, Output = "Error: 9 (Access denied)" }));
            Assert.False(FmsHost.Refused(new RunResult { Exit = 1, Output = "Error: 958 (Parameter missing)" }));
            // Code 10502 counts as not running whether it comes as the output text or as the exit
            // code.
            Assert.True(FmsHost.NotRunning(new RunResult { Exit = 1, Output = "Error: 10502 (Host unreachable)" }));
            Assert.True(FmsHost.NotRunning(new RunResult { Exit = 10502 }));
            Assert.False(FmsHost.NotRunning(new RunResult { Exit = 9, Output = "Error: 9" }));
        }

        [Fact]
        public void EventsOfTheLog() {
            // The offset +01:00 moves the time an hour back into UTC. The code is trimmed of
            // spaces, and the trailing whitespace and carriage return leave the message, while its
            // inner tab stays.
            var e = FmsHost.ParseEvent("2026-12-18 13:00:00.250 +01:00\tWarning\t 458 \tfms\tBackup of \"Sales\"\tdone. \r");
            Assert.Equal(new DateTimeOffset(2026, 12, 18, 12, 0, 0, 250, TimeSpan.Zero), e.Time);
            Assert.Equal("Warning", e.Level);
            Assert.Equal(458, e.Code);
            Assert.Equal("Backup of \"Sales\"\tdone.", e.Message);
            // A time without milliseconds, a code that is not a number, or a comment line each
            // parse to null.
            Assert.Null(FmsHost.ParseEvent("2026-12-18 13:00:00 +01:00\tWarning\t458\tfms\tno milliseconds"));
            Assert.Null(FmsHost.ParseEvent("2026-12-18 13:00:00.000 +01:00\tWarning\tcode\tfms\tno code"));
            Assert.Null(FmsHost.ParseEvent("# a comment"));

            string root = Installed("Data/Logs/Event.log");
            // The preamble is skipped as unparseable. EventsSince(Now) keeps the event exactly at
            // Now, so the bound is inclusive.
            File.WriteAllText(Path.Combine(root, "Data", "Logs", "Event.log"), "preamble\n" +
                Line(Now.AddHours(-2), 1, "old") + Line(Now, 2, "at since") + Line(Now.AddMinutes(1), 3, "later"));
            using (Registered(root)) {
                Assert.Equal(new[] { 2, 3 }, FmsHost.Locate().EventsSince(Now).Select(x => x.Code));
            }
        }

        [Fact]
        public void BackupBusyFromSchedules() {
            // A schedule started an hour before Now with no later event still counts as running.
            Assert.StartsWith("schedule \"Daily\" has been running since", Busy(null, Line(Now.AddHours(-1), 150, "Schedule \"Daily\" running.")));
            // A server start after the schedule began clears it.
            Assert.Null(Busy(null, Line(Now.AddHours(-1), 150, "Schedule \"Daily\" running."), Line(Now.AddMinutes(-30), 486, "FileMaker Server started.")));
            // A start 25 hours back lies outside the day being read.
            Assert.Null(Busy(null, Line(Now.AddHours(-25), 150, "Schedule \"Daily\" running.")));

            // The schedule is due twenty minutes after Now. A 30-minute window catches it, a
            // 10-minute one does not, and a null window never counts a due time.
            string due = Line(Now.AddHours(-1), 150, "Schedule \"Daily\" scheduled for 12/18/2026 12:20 PM.");
            Assert.StartsWith("schedule \"Daily\" is due at 2026-12-18 12:20", Busy(TimeSpan.FromMinutes(30), due));
            Assert.Null(Busy(TimeSpan.FromMinutes(10), due));
            Assert.Null(Busy(null, due));

            string unreadable = Line(Now.AddHours(-1), 150, "Schedule \"Daily\" scheduled for sometime soon.");
            // An unreadable due time only blocks when a window is asked for.
            Assert.StartsWith("the next run of schedule \"Daily\" cannot be read", Busy(TimeSpan.FromMinutes(30), unreadable));
            Assert.Null(Busy(null, unreadable));
        }

        [Fact]
        public void BackupBusyFromDatabaseBackups() {
            string started = Line(Now.AddMinutes(-10), 458, "Starting to back up database \"Sales\" to \"backups\".");
            Assert.StartsWith("a backup of \"Sales\" has been running since", Busy(null, started));
            // A completion event for the same database clears the backup started before it.
            Assert.Null(Busy(null, started, Line(Now.AddMinutes(-5), 459, "Backup of \"Sales\" completed.")));
            Assert.StartsWith("Event.log reaches back less than a day", FmsHost.BackupBusy(new FmsHost.EventLine[0], false, Now, null, TimeZoneInfo.Utc));
        }

        [Fact]
        public void BackupBusyReadsTheArchiveBehindAWholeLog() {
            string logs = Temp.Folder(), log = Path.Combine(logs, "Event.log");
            // Event.log reaches back only an hour, so the schedule seen three hours back is found
            // only in the archive beside it.
            File.WriteAllText(Path.Combine(logs, "Event-old.log"), Line(Now.AddHours(-3), 150, "Schedule \"Night\" running."));
            File.WriteAllText(log, Line(Now.AddHours(-1), 1, "nothing of schedules"));
            Assert.StartsWith("schedule \"Night\" has been running", FmsHost.BackupBusy(log, Now, null, TimeZoneInfo.Utc));
            // Cut short, the log no longer reaches back a day, and the archive behind it is not read.
            Assert.StartsWith("Event.log reaches back less than a day", FmsHost.BackupBusy(log, Now, null, TimeZoneInfo.Utc, 20));
            // A missing log gives its own message rather than null.
            Assert.Equal("there is no Event.log to read the backup schedules from", FmsHost.BackupBusy(Path.Combine(logs, "none.log"), Now, null, TimeZoneInfo.Utc));
        }
    }
}
