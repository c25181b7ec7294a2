/*
 * Finds the database server's installation from the registry or default folders, and derives from
 * its root every path the rest of the code reads: the admin tool, the certificate store and the
 * event log. The process checks and the admin-tool wrapper report on the running server. The
 * event-log code parses tab-separated lines and replays schedule and backup events in file order
 * to decide whether a backup is running or due. BackupBusy reads the tail of the current log, puts
 * the archived log in front of it when the current one was read whole, and returns a reason string
 * or null. The log and certificate files are opened with read, write and delete sharing so the
 * live server can keep writing them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RaltaLio
{
    /// <summary>
    /// The on-disk, registry and process view of one FileMaker Server installation.
    /// </summary>
    public sealed class FmsHost
    {
        public const int ClientPort = 5003;
        public readonly string Root;

        /// <summary>The name the installed package's display name begins with.</summary>
        public const string ServiceName = "FileMaker Server";
        public const string WebPublishingProcess = "fmscwpc";

        /// <summary>The files in the certificate store that make up the server's certificate.</summary>
        public static readonly string[] CStoreFiles =
            { "serverCustom.pem", "serverKey.pem", "keystore", "import.pkcs", "import.pfx" };

        /// <summary>
        /// Root always ends in exactly one backslash, so the paths below are built by plain
        /// concatenation: "C:\Srv\\" and "C:\Srv" both become "C:\Srv\".
        /// </summary>
        private FmsHost(string root) => Root = root.TrimEnd('\\') + "\\";

        public string FmsAdminExe => Root + @"Database Server\fmsadmin.exe";
        public string CStore      => Root + "CStore";
        public string Removed     => Path.Combine(CStore, "FMS_Removed");

        //
        // ----------------------------------------------------------------- installation
        //

        /// <summary>
        /// Finds the installation without being told where: the registry records in the
        /// 64-bit view, newest version first, then the uninstall entries, then the default
        /// folders. The first candidate holding fmsadmin.exe wins.
        /// </summary>
        public static FmsHost Locate()
        {
            // Candidates are tried in the order they are added, so a registered location beats the
            // default folders. The same folder may appear more than once, which only costs a
            // repeated existence check.
            var candidates = new List<string>();

            try
            {
                // The 64-bit view is opened explicitly so that a 32-bit process still reads the
                // native keys rather than the redirected ones.
                using (var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (var fileMaker = local.OpenSubKey(@"SOFTWARE\FileMaker\FileMaker Server"))
                    {
                        if (fileMaker != null)
                        {
                            // Version subkeys are sorted in descending string order, and the
                            // location under the highest-sorting one is tried first.
                            foreach (var version in fileMaker.GetSubKeyNames().OrderByDescending(v => v))
                            {
                                using (var services = fileMaker.OpenSubKey(version + @"\Services"))
                                {
                                    // A version key without a Services subkey, or without a string
                                    // InstallLocation, adds nothing.
                                    var location = services?.GetValue(@"InstallLocation") as string;
                                    if (location != null)
                                    {
                                        candidates.Add(location);
                                    }
                                }
                            }
                        }
                    }

                    using (var uninstall = local.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (uninstall != null)
                        {
                            foreach (var name in uninstall.GetSubKeyNames())
                            {
                                using (var product = uninstall.OpenSubKey(name))
                                {
                                    var displayName = product?.GetValue(@"DisplayName") as string;
                                    // The display name is matched by prefix, ignoring case, so any
                                    // uninstall entry whose name begins with ServiceName is
                                    // accepted.
                                    if (displayName != null && displayName.StartsWith(
                                            ServiceName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        var location = product.GetValue(@"InstallLocation") as string;
                                        if (location != null)
                                        {
                                            candidates.Add(location);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A registry failure is only logged. Candidates found before it are kept, and the
                // default folders below are still tried.
                Log.Warn("registry lookup for FileMaker Server failed: " + ex.Message);
            }

            // The default folders, for installations whose registration is absent.
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                        @"FileMaker\FileMaker Server"));
            // From a 32-bit process, ProgramFiles resolves to the x86 folder, so the literal
            // 64-bit path is added as well.
            candidates.Add(@"C:\Program Files\FileMaker\FileMaker Server");

            // Blank registry values are skipped. A candidate counts only if fmsadmin.exe exists
            // under it, and null means none did.
            foreach (var candidate in candidates.Where(c => !String.IsNullOrWhiteSpace(c)))
            {
                var host = new FmsHost(candidate);
                if (File.Exists(host.FmsAdminExe))
                {
                    return host;
                }
            }
            return null;
        }

        public string Version
        {
            get
            {
                // The version comes from the database server executable, not from the registry;
                // null when that file is absent.
                var exe = Root + @"Database Server\fmserver.exe";
                if (!File.Exists(exe))
                {
                    return null;
                }
                var info = FileVersionInfo.GetVersionInfo(exe);
                // ProductVersion is preferred, then FileVersion. An executable with neither yields
                // an empty string rather than null.
                return (info.ProductVersion ?? info.FileVersion ?? "").Trim();
            }
        }

        //
        // ----------------------------------------------------------------- processes
        //

        public static bool DatabaseServerRunning => Process.GetProcessesByName("fmserver").Length > 0;
        /// <summary>
        /// Both checks only tell whether any process with that name exists at the moment of the
        /// call, not whether the server answers.
        /// </summary>
        public static bool WebPublishingRunning  => Process.GetProcessesByName(WebPublishingProcess).Length > 0;

        /// <summary>
        /// The most recent start time among the named processes, or null if none is running.
        /// </summary>
        public static DateTime? Started(string processName)
        {
            // When several processes share the name, the latest start wins, so a restarted process
            // moves the result forward.
            DateTime? started = null;
            foreach (var process in Process.GetProcessesByName(processName))
            {
                // Each Process from the enumeration is disposed once its start time has been read
                // or has failed to be read.
                using (process)
                {
                    try
                    {
                        if (!started.HasValue || process.StartTime > started.Value)
                        {
                            started = process.StartTime;
                        }
                    }
                    catch (Exception)
                    {
                        // A process that has exited between the enumeration and this call
                        // has no start time, which is the same as it not being there.
                    }
                }
            }
            return started;
        }

        //
        // ----------------------------------------------------------------- the installed certificate
        //

        /// <summary>The serverCustom certificate now in the store, or null if the store has none.</summary>
        public Org.BouncyCastle.X509.X509Certificate CStoreCertificate()
        {
            var path = Path.Combine(CStore, "serverCustom.pem");
            if (!File.Exists(path))
            {
                return null;
            }
            // The file is read through ReadShared so it can be opened while the server holds it;
            // Pem.First receives the whole file text.
            return Pem.First(ReadShared(path));
        }

        //
        // ----------------------------------------------------------------- fmsadmin
        //

        /// <summary>
        /// fmsadmin with the credentials and a deadline; the password is kept out of what is logged.
        /// </summary>
        public RunResult Admin(Credentials creds, int timeoutMs, params string[] args)
        {
            // The credentials follow the caller's arguments, so args holds only the command and
            // its options; for example {"list", "clients"} becomes list clients -u user -p
            // password.
            var full = args.Concat(new[] { "-u", creds.User, "-p", creds.Password }).ToArray();
            // The password is passed a second time as the only entry of the last argument, the
            // list the summary says is kept out of what is logged.
            return Processes.Run(FmsAdminExe, full, timeoutMs, new[] { creds.Password });
        }

        /// <summary>
        /// FileMaker answers a command it does not accept with Error 9.
        /// </summary>
        public static bool Refused(RunResult r) =>
            r.Exit == 9 || Regex.IsMatch(r.Output, @"Error:\s*9\b");

        /// <summary>10502 is "FileMaker Server is not running"; the exit code is the same.</summary>
        public static bool NotRunning(RunResult r)
        {
            // Either signal is enough: the code appearing anywhere in the output text, or the
            // process exit code.
            return r.Output.Contains("10502") || r.Exit == 10502;
        }

        /// <summary>
        /// How many clients `fmsadmin list clients` reports. Each is a row beginning with
        /// its connection number.
        /// </summary>
        public static int CountClients(string output)
        {
            // A row counts when it starts, after optional spaces, with digits, then whitespace,
            // then a non-space. So "  3  guest" counts, while a header beginning with a letter, or
            // a line holding only a number, does not.
            return output.Split('\n').Count(l => Regex.IsMatch(l, @"^\s*\d+\s+\S"));
        }

        //
        // ----------------------------------------------------------------- the event log
        //

        /// <summary>The most recently written event log, or null if there is none.</summary>
        public string EventLogPath
        {
            get
            {
                // Both known locations are checked. When both exist, the one written to last wins;
                // null when neither exists.
                return new[]
                    {
                        Root + @"Data\Logs\Event.log",
                        Root + @"Logs\Event.log"
                    }
                    .Where(File.Exists)
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// The events written since the given moment, oldest first, read from the last
        /// 256 KB of the event log.
        /// </summary>
        public List<EventLine> EventsSince(DateTimeOffset since)
        {
            // A missing log gives an empty list rather than null.
            var path = EventLogPath;
            // 262144 bytes is 256 KB. A line cut by the start of the tail is kept only if it still
            // parses as a full event.
            return path != null ? ParseEvents(TailShared(path, 262144), since) : new List<EventLine>();
        }

        /// <summary>
        /// The tab-separated event lines in the text written at or after the given moment.
        /// Field 0 is the time with its offset, field 1 the level, field 2 the code and
        /// the rest the message.
        /// </summary>
        public static List<EventLine> ParseEvents(string text, DateTimeOffset since)
        {
            // Lines keep their file order, so the result is oldest first as long as the server
            // writes the log in time order.
            var events = new List<EventLine>();
            foreach (var raw in text.Split('\n'))
            {
                var e = ParseEvent(raw);
                // Unparsable lines are dropped. The comparison is inclusive, so an event stamped
                // exactly at since is kept.
                if (e != null && e.Time >= since)
                {
                    events.Add(e);
                }
            }
            return events;
        }

        public static EventLine ParseEvent(string raw)
        {
            // The trailing carriage return is removed first, so files with CRLF line endings split
            // the same as files with LF endings; the split happens at every tab.
            var fields = raw.TrimEnd('\r').Split('\t');
            // Five fields are required even though only fields 0, 1, 2 and 4 onward are used;
            // field 3 is skipped.
            if (fields.Length < 5)
            {
                return null;   // comments ("#"), the preamble and blank lines
            }
            // The time must match exactly, with milliseconds and an offset such as +02:00. Any
            // other layout drops the line.
            if (!DateTimeOffset.TryParseExact(fields[0].Trim(), @"yyyy-MM-dd HH:mm:ss.fff zzz",
                                              CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            {
                return null;
            }
            // A non-numeric code drops the line as well.
            if (!int.TryParse(fields[2].Trim(), out var code))
            {
                return null;
            }

            return new EventLine
            {
                Time    = time,
                Level   = fields[1].Trim(),
                Code    = code,
                // Fields are tab-separated, but a message may itself contain tabs.
                Message = String.Join("\t", fields.Skip(4)).Trim()
            };
        }

        /// <summary>The whole file, read while the server may still be writing it.</summary>
        public static string ReadShared(string path)
        {
            // Sharing ReadWrite and Delete lets the open succeed while the server has the file
            // open for writing or is renaming it.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>The last bytes of the file, read while the server may still be writing it.</summary>
        private static string TailShared(string path, int bytes)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // A file no longer than bytes is read whole. Otherwise reading starts that many
                // bytes before the end, which can fall in the middle of a line.
                if (stream.Length > bytes)
                {
                    stream.Seek(-bytes, SeekOrigin.End);
                }
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        //
        // ----------------------------------------- whether a Server schedule or backup is running
        //

        /// <summary>How much of the end of each event log is read for the backup schedules.</summary>
        public const long BackupLogBytes = 8L * 1024 * 1024;

        /// <summary>How far back the log read must reach to be taken as covering the schedules.</summary>
        private static readonly TimeSpan BackupLogCover = TimeSpan.FromHours(25);

        // A run that began this long ago with no completion recorded since is taken to
        // have ended with the record having been rolled out of the tail.
        private static readonly TimeSpan StaleRun = TimeSpan.FromHours(24);

        /// <summary>
        /// One parsed event line. Time keeps the offset written in the log, so comparisons with now
        /// hold across time zones.
        /// </summary>
        public sealed class EventLine
        {
            public DateTimeOffset Time;
            public string Level;
            public int Code;
            public string Message;
        }

        /// <summary>
        /// The name may be in straight or curly quotes and is taken lazily up to the first closing
        /// quote. rest is everything after the following space, such as "running" or "scheduled for
        /// ...".
        /// </summary>
        private static readonly Regex ScheduleRx = new Regex(@"^Schedule [""“](?<n>.*?)[""”] (?<rest>.*)$");
        /// <summary>
        /// Only the start of the message must match; the name is the text between the first pair of
        /// straight quotes.
        /// </summary>
        private static readonly Regex BackupStartRx = new Regex(@"^Starting to back up database ""(?<n>.*?)""");
        /// <summary>
        /// A space is required after the closing quote, so only messages that go on after the name
        /// match.
        /// </summary>
        private static readonly Regex BackupEndRx   = new Regex(@"^Backup of ""(?<n>.*?)"" ");

        /// <summary>
        /// The schedule and backup lines of the last maxBytes of the file; fromStart tells whether
        /// the whole file was read, oldest is the time of the first event read.
        /// </summary>
        private static List<EventLine> ReadEventTail(string path, long maxBytes, out bool fromStart, out DateTimeOffset? oldest)
        {
            var lines = new List<EventLine>();
            // oldest stays null when no line in the read parses.
            oldest = null;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // fromStart is true when the whole file fits in maxBytes. BackupBusy uses it to
                // decide whether to read the archive and whether the read covers enough time.
                fromStart = stream.Length <= maxBytes;
                if (!fromStart)
                {
                    stream.Seek(-maxBytes, SeekOrigin.End);
                }
                using (var reader = new StreamReader(stream))
                {
                    if (!fromStart)
                    {
                        // The first line from the seek is, almost always, half of a record.
                        reader.ReadLine();
                    }
                    for (string raw; (raw = reader.ReadLine()) != null; )
                    {
                        var e = ParseEvent(raw);
                        if (e == null)
                        {
                            continue;
                        }
                        // oldest is taken from the first parsable event of any kind, before
                        // filtering, so it measures how far back the read reaches.
                        if (oldest == null)
                        {
                            oldest = e.Time;
                        }
                        // Only server starts (486), code 458 lines and schedule or backup messages
                        // are kept; no other event changes the replay in BackupBusy.
                        if (e.Code == 486 || e.Code == 458
                            || e.Message.StartsWith("Schedule ", StringComparison.Ordinal)
                            || e.Message.StartsWith("Backup of ", StringComparison.Ordinal))
                        {
                            lines.Add(e);
                        }
                    }
                }
            }
            return lines;
        }

        /// <summary>
        /// Uses the local time zone for the "scheduled for" times and reads 8 MiB (8,388,608 bytes)
        /// from each log. A null EventLogPath is handled by the overload.
        /// </summary>
        public string BackupBusy(DateTimeOffset now, TimeSpan? dueWithin) => BackupBusy(EventLogPath, now, dueWithin, TimeZoneInfo.Local, BackupLogBytes);

        /// <summary>
        /// Returns null when nothing is running or due, otherwise a sentence saying why. A missing
        /// log or a read error also yields a reason, so not knowing is reported the same way as
        /// being busy.
        /// </summary>
        public static string BackupBusy(string path, DateTimeOffset now, TimeSpan? dueWithin,
                                        TimeZoneInfo zone, long maxBytes = BackupLogBytes)
        {
            if (path == null || !File.Exists(path))
            {
                return "there is no Event.log to read the backup schedules from";
            }
            try
            {
                var lines = ReadEventTail(path, maxBytes, out var fromStart, out var oldest);

                // The archive is looked for in the same folder as the current log.
                var archive = Path.Combine(Path.GetDirectoryName(path), "Event-old.log");
                // The archive is read only when the current log was read in full, because only
                // then can older events lie outside the read.
                if (fromStart && File.Exists(archive))
                {
                    // fromStart now describes the archive read. Its lines are put before the
                    // current ones so the replay stays oldest first.
                    var older = ReadEventTail(archive, maxBytes, out fromStart, out var archiveOldest);
                    older.AddRange(lines);
                    lines = older;
                    // The oldest time comes from the archive when it holds any event; otherwise it
                    // stays that of the current log.
                    oldest = archiveOldest ?? oldest;
                }
                // Example: at noon, a cut read whose first event is 26 hours back is covered,
                // because it reaches past the 25-hour mark; one whose first event is only 20 hours
                // back is not.
                var covered = fromStart || (oldest != null && oldest <= now - BackupLogCover);

                return BackupBusy(lines, covered, now, dueWithin, zone);
            }
            catch (Exception ex)
            {
                // Any failure while reading or parsing becomes a reason string rather than an
                // exception.
                return "Event.log could not be read (" + ex.Message + ")";
            }
        }

        public static string BackupBusy(IEnumerable<EventLine> lines, bool covered, DateTimeOffset now, TimeSpan? dueWithin, TimeZoneInfo zone)
        {
            // Without enough history the latest state of a schedule may be missing, so uncovered
            // input is reported as a reason rather than null.
            if (!covered)
            {
                return "Event.log reaches back less than a day, so "
                    + (dueWithin == null ? "whether a backup runs" : "the next backup")
                    + " cannot be known";
            }

            // Both maps are keyed by exact name. schedules holds each schedule's replayed state;
            // databases maps a database to the start time of a backup that has not yet ended.
            var schedules = new Dictionary<string, ScheduleSeen>(StringComparer.Ordinal);
            var databases = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);

            foreach (var e in lines)
            {
                if (e.Code == 486)
                {
                    // The server has started: whatever the log said of a run before it is over.
                    foreach (var s in schedules.Values)
                    {
                        s.RunningSince = null;
                    }
                    // Open database backups are dropped too. Next and Unreadable are kept, since a
                    // restart does not change the timetable.
                    databases.Clear();
                    continue;
                }

                Match m;

                if ((m = ScheduleRx.Match(e.Message)).Success)
                {
                    // A schedule seen for the first time gets a fresh entry, so later lines with
                    // the same name update one object.
                    var s = schedules.TryGetValue(m.Groups["n"].Value, out var seen)
                        ? seen
                        : (schedules[m.Groups["n"].Value] = new ScheduleSeen());
                    var rest = m.Groups["rest"].Value;

                    // "running" and "run now" both mark a run in progress from this line's time; a
                    // later line of either kind moves the start forward.
                    if (rest.StartsWith("running", StringComparison.Ordinal) || rest.StartsWith("run now", StringComparison.Ordinal))
                    {
                        s.RunningSince = e.Time;
                    }
                    else if (rest.StartsWith("has started", StringComparison.Ordinal))
                    {
                        // The flag never resets: once any "has started" line for the schedule
                        // mentions a script, that schedule is left out of every final check.
                        s.Script |= rest.IndexOf("script", StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                    else if (rest.StartsWith("completed", StringComparison.Ordinal)
                          || rest.StartsWith("aborted", StringComparison.Ordinal)
                          || rest.StartsWith("failed", StringComparison.Ordinal))
                    {
                        // A completed, aborted or failed run ends the run and clears the database
                        // backups begun since it started.
                        RunEnded(s, databases);
                    }
                    else if (rest.StartsWith("scheduled for ", StringComparison.Ordinal))
                    {
                        // A schedule waiting for its next time is not running.
                        RunEnded(s, databases);
                        // The time text is taken after the prefix, trimmed, and its final period
                        // dropped.
                        var rhs = rest.Substring("scheduled for ".Length).Trim().TrimEnd('.');
                        // Both fields are reset first, so a newer line always replaces what an
                        // older one said, whether or not it can be read.
                        s.Unreadable = null;
                        s.Next = null;
                        // The text is parsed with the invariant culture against the listed
                        // formats, and AllowWhiteSpaces tolerates extra spaces.
                        if (DateTime.TryParseExact(rhs, ScheduledForFormats,
                                                   CultureInfo.InvariantCulture,
                                                   DateTimeStyles.AllowWhiteSpaces, out var when))
                        {
                            // The wall-clock time is read as a time in the given zone, using that
                            // zone's offset at that moment, so daylight saving is respected.
                            s.Next = new DateTimeOffset(when, zone.GetUtcOffset(when));
                        }
                        else
                        {
                            // Unreadable text blocks a restart only when the caller asks about
                            // upcoming runs, that is, when dueWithin is not null.
                            s.Unreadable = rhs;
                        }
                    }
                    else if (rest.StartsWith("disabled", StringComparison.Ordinal)
                          || rest.StartsWith("has been disabled", StringComparison.Ordinal)
                          || rest.StartsWith("deleted", StringComparison.Ordinal))
                    {
                        // A disabled or deleted schedule has no next run. A run already marked as
                        // running is left as it is.
                        s.Next = null;
                        s.Unreadable = null;
                    }
                    continue;
                }

                // A database backup writes its own start and end lines naming the database.
                if (e.Code == 458 && (m = BackupStartRx.Match(e.Message)).Success)
                {
                    // A second start line for the same database overwrites the earlier start time.
                    databases[m.Groups["n"].Value] = e.Time;
                    continue;
                }
                // Any message that begins with the end pattern ends that database's backup,
                // whatever its code.
                if ((m = BackupEndRx.Match(e.Message)).Success)
                {
                    databases.Remove(m.Groups["n"].Value);
                    continue;
                }
            }

            // Each schedule is checked in this order: a run younger than 24 hours, then an
            // unreadable next time, then a next run inside the window. The first hit is returned.
            foreach (var kv in schedules.Where(kv => !kv.Value.Script))
            {
                var s = kv.Value;
                // Example: a run marked 23 hours before now is reported, while one marked 25 hours
                // before is taken as ended.
                if (s.RunningSince != null && now - s.RunningSince.Value < StaleRun)
                {
                    return "schedule \"" + kv.Key + "\" has been running since " + s.RunningSince.Value.ToString("yyyy-MM-dd HH:mm zzz");
                }
                if (s.Unreadable != null && dueWithin != null)
                {
                    return "the next run of schedule \"" + kv.Key + "\" cannot be read (\"" + s.Unreadable + "\")";
                }
                // The window is (now − 5 min, now + dueWithin]. With dueWithin of 30 minutes, a
                // run due in 20 minutes is reported. With dueWithin null, only a run due within
                // the last five minutes is reported, as starting. A run due 6 minutes ago is
                // ignored.
                if (s.Next != null && s.Next.Value > now - TimeSpan.FromMinutes(5)
                    && s.Next.Value <= now + (dueWithin ?? TimeSpan.Zero))
                {
                    return "schedule \"" + kv.Key + "\" " + (dueWithin != null ? "is due at " : "is starting, due at ")
                         + s.Next.Value.ToString("yyyy-MM-dd HH:mm zzz");
                }
            }

            // Database backups are checked only after every schedule, and only those that started
            // less than 24 hours before now.
            foreach (var kv in databases.Where(kv => now - kv.Value < StaleRun))
            {
                return "a backup of \"" + kv.Key + "\" has been running since " + kv.Value.ToString("yyyy-MM-dd HH:mm zzz");
            }

            // Null means that no schedule is running or due and no database backup is open.
            return null;
        }

        // Removes the backups begun since the schedule's run started, and ends the run.
        private static void RunEnded(ScheduleSeen s, Dictionary<string, DateTimeOffset> databases)
        {
            // There is nothing to clear when the schedule is not marked as running.
            if (s.RunningSince == null)
            {
                return;
            }
            // Backups that started before this run began are not counted as part of it and stay.
            // The keys are copied with ToList so the dictionary is not changed while it is being
            // enumerated.
            foreach (var k in databases.Where(kv => kv.Value >= s.RunningSince.Value).Select(kv => kv.Key).ToList())
            {
                databases.Remove(k);
            }
            s.RunningSince = null;
        }

        /// <summary>
        /// The replayed state of one schedule; only BackupBusy and RunEnded change it.
        /// </summary>
        private sealed class ScheduleSeen
        {
            /// <summary>
            /// The time of the last running line that has not yet been ended; null when idle.
            /// </summary>
            public DateTimeOffset? RunningSince;
            /// <summary>
            /// The next planned run, from the last readable "scheduled for" line.
            /// </summary>
            public DateTimeOffset? Next;
            /// <summary>What "scheduled for" said that could not be turned into the clock.</summary>
            public string Unreadable;
            /// <summary>
            /// True once the schedule has been seen to run a script; such schedules are never
            /// reported.
            /// </summary>
            public bool Script;
        }

        // The formats the time after "scheduled for" is read in.
        private static readonly string[] ScheduledForFormats =
            { "MM/dd/yyyy hh:mm tt", "M/d/yyyy h:mm tt", "MM/dd/yyyy HH:mm", "M/d/yyyy H:mm",
              "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd HH:mm", "yyyy/MM/dd HH:mm:ss" };
    }
}
