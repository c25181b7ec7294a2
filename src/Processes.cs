/*
 * Runs an external program until it exits or a timeout passes, and returns its exit code with
 * stdout and stderr merged into one text. Quote builds the command line from the arguments and Run
 * drives the process. Redact masks the given secrets in the captured text before it is returned.
 */
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace RaltaLio {
public sealed class RunResult {
    public int Exit;
    public bool TimedOut;
    public string Output = "";
    /// <summary>
    /// A timed-out run also has Exit -1, so Ok is false on a non-zero exit or on a timeout.
    /// </summary>
    public bool Ok { get { return Exit == 0 && !TimedOut; } }
}

public static class Processes {
    /// Run without a window, capture stdout+stderr, wait at most timeoutMs.
    /// redact: substrings to scrub from the captured output.
    public static RunResult Run(string file, string[] args, int timeoutMs, string[] redact = null) {
        ProcessStartInfo psi = new ProcessStartInfo(file, string.Join(" ", args.Select(Quote))) {
            UseShellExecute=false, CreateNoWindow=true,
            RedirectStandardOutput=true, RedirectStandardError=true, RedirectStandardInput=true
        };
        StringBuilder output = new StringBuilder();
        using (Process p = new Process { StartInfo=psi }) {
            // Both streams append to one buffer, in arrival order, under a lock because the
            // handlers run on other threads; a null Data marks end of stream and is skipped.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.Start();
            // Closing stdin at once means a child that reads input sees end of input instead of
            // waiting.
            p.StandardInput.Close();
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            RunResult result = new RunResult();
            if (!p.WaitForExit(timeoutMs)) {
                // Kill can throw if the process ended in the meantime; that is ignored, and the
                // run still counts as timed out with whatever output had arrived.
                try { p.Kill(); } catch { }
                result.TimedOut = true; result.Exit = -1;
            } else {
                p.WaitForExit();   // so the async reads have finished
                result.Exit = p.ExitCode;
            }
            // Taken under the lock because after a kill a handler may still be appending.
            lock (output) result.Output = Redact(output.ToString(), redact);
            return result;
        }
    }

    // Replaced by "***", not removed, so the rest of the text stays readable. An empty secret is skipped.
    public static string Redact(string text, string[] secrets) {
        if (secrets != null) foreach (string s in secrets)
            if (!string.IsNullOrEmpty(s)) text = text.Replace(s, "***");
        return text;
    }

    /// A command-line argument, quoted so it arrives intact: a file path can contain a space.
    public static string Quote(string arg) {
        if (arg == null) arg = "";
        // A non-empty argument without whitespace or quotes passes unchanged; an empty one becomes
        // "".
        if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return arg;
        StringBuilder q = new StringBuilder("\"");
        for (int i = 0; i < arg.Length; i++) {
            int backslashes = 0;
            // Backslashes are doubled only before a quote or the closing quote, as Windows
            // argument splitting expects: C:\my dir\ becomes "C:\my dir\\" and a"b becomes "a\"b".
            while (i < arg.Length && arg[i] == '\\') { backslashes++; i++; }
            if (i == arg.Length) { q.Append('\\', backslashes * 2); break; }
            if (arg[i] == '"') q.Append('\\', backslashes * 2 + 1).Append('"');
            else q.Append('\\', backslashes).Append(arg[i]);
        }
        return q.Append('"').ToString();
    }
}
} // namespace RaltaLio
