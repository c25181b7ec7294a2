/*
 * Appends one line per call to the service's log file: the UTC time as Pem.Iso writes it, the
 * level, then the message. The folder is a static setting that defaults to the logs folder of the
 * default Paths. Lines from several threads are written one at a time, and a line that cannot be
 * written is dropped rather than thrown to the caller.
 */
using System;
using System.IO;

namespace RaltaLio {

    /// <summary>The service's log, one line per event, in Folder.</summary>
    public static class Log {

        /// <summary>Where the log file is written; a caller may point it elsewhere.</summary>
        public static string Folder = new Paths().Logs;

        const string FileName = "RaltaLio.log";

        static readonly object gate = new object();

        public static void Info(string message) { Write("INFO", message); }
        public static void Warn(string message) { Write("WARN", message); }

        static void Write(string level, string message) {
            string line = Pem.Iso(DateTime.UtcNow) + " " + level + " " + message + Environment.NewLine;
            try {
                lock (gate) {
                    Directory.CreateDirectory(Folder);
                    File.AppendAllText(Path.Combine(Folder, FileName), line);
                }
            } catch (Exception) {
                // Logging never stops the work it describes.
            }
        }
    }
}
