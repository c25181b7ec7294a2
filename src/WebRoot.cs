/*
 * Resolves the root folder of the IIS site named by SiteName from applicationHost.config, then
 * maps a validation URL path to a file in that root's .well-known\pki-validation folder. Paths
 * that leave the root, or pass through a junction, symbolic link or file, are refused. Locate
 * reads the configuration through SitePhysicalPath, then expands, checks and normalises the path.
 * FileFor and Write take that root together with a URL path. Write checks the target with FileFor
 * before and after creating the folders, then writes a uniquely named temporary file and moves it
 * into place. Problems come back as a reason in the out parameter rather than as exceptions,
 * except in Write.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace RaltaLio
{
    /// <summary>
    /// Where answers go. IIS publishes FMWebSite as a separate web site. Its root
    /// is found in IIS's configuration, which is what IIS itself serves.
    /// </summary>
    public static class WebRoot
    {
        /// <summary>IIS's name for the external web site.</summary>
        public const string SiteName = "FMWebSite";

        /// <summary>The folders a validation path is served from, below the site's root.</summary>
        private const string WellKnown = ".well-known";
        private const string PkiValidation = "pki-validation";

        /// <summary>The largest file whose hash is taken; a file already present that is larger is not ours.</summary>
        private const int MaxOwnBytes = 4096;

        /// <summary>
        /// Windows is inferred from the separator character. Path comparison and LocalAbsolute's
        /// acceptance of '/' roots follow from it.
        /// </summary>
        private static bool Windows => Path.DirectorySeparatorChar == '\\';

        // NTFS and applicationHost.config do not distinguish case.
        private static StringComparison PathComparison =>
            Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        /// <summary>IIS's own configuration, which the system account can always read.</summary>
        public static string ApplicationHostConfig
        {
            get
            {
                // windir is tried first, and the special folder is used only when it is unset or
                // empty.
                string windows = Environment.GetEnvironmentVariable("windir");
                if (string.IsNullOrEmpty(windows)) windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

                // A 32-bit process on a 64-bit system reaches the real System32 through Sysnative.
                string dir = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32";
                // TrimEnd prevents a doubled backslash when the folder ends in one. For example,
                // "C:\Windows\" in a 64-bit process gives
                // "C:\Windows\System32\inetsrv\config\applicationHost.config".
                return $@"{windows.TrimEnd('\\')}\{dir}\inetsrv\config\applicationHost.config";
            }
        }

        /// <summary>FMWebSite's physical path, expanded and made absolute and existing, or null with $why.</summary>
        public static string Locate(out string why) => Locate(ApplicationHostConfig, Environment.ExpandEnvironmentVariables, out why);

        /// <summary>
        /// See <see cref="Locate(out string)"/>. Takes the two things the real
        /// resolution takes from outside the process, so a test can supply them.
        /// </summary>
        public static string Locate(string config, Func<string, string> expand, out string why)
        {
            string site;
            // Only the listed read and parse failures become a reason; any other exception
            // propagates to the caller.
            try { site = SitePhysicalPath(config, SiteName, out why); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is XmlException || e is NotSupportedException)
            { why = $"IIS's configuration {config} could not be read ({e.Message})"; return null; }
            // SitePhysicalPath has already set why.
            if (site is null) return null;

            // Environment variables may be part of the physical path.
            string text = expand(site);
            // A '%' left after expansion counts as an unset variable. For example,
            // "%SITEROOT%\web" stays unchanged when SITEROOT is unset. A '%' that really is part
            // of a folder name is refused as well.
            if (text is null || text.IndexOf('%') >= 0) { why = $"IIS site {SiteName}'s physical path {site} names an environment variable this service does not have"; return null; }

            // Only a drive path passes on Windows, so relative and UNC paths stop here before
            // GetFullPath could resolve them against the current directory.
            if (!LocalAbsolute(text)) { why = $"IIS site {SiteName}'s physical path {text} is not a local absolute path"; return null; }

            string root;
            // Normal gives one absolute spelling with no trailing separator, which
            // Directory.Exists and later FileFor calls then work from.
            try { root = Normal(text); }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            { why = $"IIS site {SiteName}'s physical path {text} is not usable ({e.Message})"; return null; }

            if (!Directory.Exists(root)) { why = $"IIS site {SiteName}'s physical path {root} does not exist"; return null; }

            why = null;
            return root;
        }

        /// <summary>
        /// One site's physical path, from IIS's configuration. One site and one
        /// application and one root virtual directory are required: several would
        /// mean several roots and no way to choose between them.
        /// </summary>
        public static string SitePhysicalPath(string config, string site, out string why)
        {
            if (!File.Exists(config)) { why = $"IIS's configuration {config} does not exist (IIS not installed?)"; return null; }

            XDocument doc;
            // With DTDs prohibited and no resolver, the configuration cannot pull in external
            // entities or documents.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            // Read while allowing IIS to write the file: it rewrites it on every change.
            using (var stream = new FileStream(config, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var xml = XmlReader.Create(stream, settings)) doc = XDocument.Load(xml);
            XElement sites = doc.Root?.Element("system.applicationHost")?.Element("sites");
            // Site names are compared without case, so two entries differing only in case count as
            // the site listed twice.
            var all = (sites?.Elements("site") ?? Enumerable.Empty<XElement>()).Where(s => string.Equals((string)s.Attribute("name"), site, StringComparison.OrdinalIgnoreCase)).ToList();
            if (all.Count != 1) { why = all.Count == 0 ? $"IIS has no site {site}" : $"IIS lists site {site} {all.Count} times"; return null; }

            // The root application is the one whose path is exactly "/", compared with case.
            var apps = all[0].Elements("application").Where(a => (string)a.Attribute("path") == "/").ToList();
            if (apps.Count != 1) { why = $"IIS site {site} has {(apps.Count == 0 ? "no" : apps.Count.ToString())} root application"; return null; }

            var dirs = apps[0].Elements("virtualDirectory").Where(v => (string)v.Attribute("path") == "/").ToList();
            // There must be exactly one root virtual directory. A missing or whitespace-only
            // physicalPath becomes empty and is refused below with the same outcome as zero or
            // several entries.
            string physical = dirs.Count == 1 ? ((string)dirs[0].Attribute("physicalPath"))?.Trim() : null;
            if (string.IsNullOrEmpty(physical)) { why = $"IIS site {site}'s root virtual directory has {(dirs.Count > 1 ? "more than one entry" : "no physical path")}"; return null; }

            why = null;
            return physical;
        }

        /// <summary>
        /// Where the file for a validation path goes, or null with the reason.
        /// </summary>
        public static string FileFor(string root, string urlPath, out string why)
        {
            // The URL path is checked against the pattern before the root is looked at, so a bad
            // path is reported even without a root.
            if (urlPath is null || !SignedAnswer.ValidationPath.IsMatch(urlPath)) { why = $"not a validation path: {urlPath ?? "null"}"; return null; }
            if (string.IsNullOrEmpty(root)) { why = "no web root"; return null; }

            string given = root;
            string leaf, expected, file;
            try
            {
                // The root is normalised again because callers may pass one that did not come from
                // Locate.
                root = Normal(root);
                // The prefix matched above and is spelt this way by construction, so the
                // folder is the static hosting path walked at unchanged case.
                expected = Path.Combine(Path.Combine(root, WellKnown), PkiValidation);
                // Only the text after the last '/' is used. A path ending in "/abc.txt" gives leaf
                // "abc.txt", placed in root\.well-known\pki-validation.
                leaf = urlPath.Substring(urlPath.LastIndexOf('/') + 1);

                // GetFullPath resolves any ".." in the leaf, so the Inside check sees the final
                // location.
                file = Path.GetFullPath(Path.Combine(expected, leaf));
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            { why = $"not a usable path under {given} ({e.Message})"; return null; }

            // Inside requires the root followed by a separator as the prefix. For root "C:\site",
            // a sibling such as "C:\site2\x" fails.
            if (!Inside(root, file)) { why = $"{file} is outside the web root {root}"; return null; }

            // A junction or symbolic link between the root and the leaf is how a path
            // that still reads as one is made into a different place.
            try
            {
                // Every folder on the way is checked, root included. A folder that does not exist
                // yet passes, because IsLink returns false for it. The else branch refuses a file
                // standing where a folder is expected.
                foreach (string folder in new[] { root, Path.Combine(root, WellKnown), expected })
                    if (IsLink(folder)) { why = $"{folder} is a junction or symbolic link"; return null; }
                    else if (File.Exists(folder)) { why = $"{folder} is a file, not a folder"; return null; }
                // The target itself must not be a link either, or the write would land wherever it
                // points.
                if (IsLink(file)) { why = $"{file} is a junction or symbolic link"; return null; }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { why = $"the way to {file} could not be inspected ({e.Message})"; return null; }

            // A folder at the target name is refused, since neither Move nor Replace can put a
            // file there.
            if (Directory.Exists(file)) { why = $"{file} is a folder"; return null; }
            why = null;
            return file;
        }

        /// <summary>
        /// Writes one file for a validation path, through a temporary file beside it,
        /// and returns where it went. Throws <see cref="UnsafePathException"/> when
        /// the path is refused.
        /// </summary>
        public static string Write(string root, string urlPath, byte[] bytes, bool replace)
        {
            string file = FileFor(root, urlPath, out string why);
            if (file is null) throw new UnsafePathException(why);
            // Creates any missing .well-known and pki-validation folders, which is why the path is
            // checked again below.
            Directory.CreateDirectory(Path.GetDirectoryName(file));

            // The refusal is re-read immediately before writing. The filter is on the
            // path, not on the way to it, so a link can be put between them.
            if (FileFor(root, urlPath, out why) is null) throw new UnsafePathException(why);

            // The temporary file sits in the target's own folder, so the move stays on one volume.
            // The GUID makes its name unique, and CreateNew fails rather than reusing an existing
            // file.
            string temporary = Path.Combine(Path.GetDirectoryName(file), "." + Path.GetFileName(file) + "." + Guid.NewGuid().ToString("N") + ".sslupdater-tmp");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the file is renamed into place.
                    stream.Flush(true);
                }
                // Without replace, Move fails when the file already exists, so an existing file is
                // not overwritten. File.Replace needs the destination to exist. A null backup name
                // means no backup copy is kept.
                if (replace) File.Replace(temporary, file, null); else File.Move(temporary, file);
            }
            finally
            {
                // After a successful move the temporary file is gone, so this only cleans up after
                // a failure. A failed delete is logged, not thrown, so it does not hide the
                // original exception.
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch (Exception e) { Log.Warn($"could not remove {temporary}: {e.Message}"); }
            }
            return file;
        }

        public static string Sha256(byte[] bytes)
        {
            // Sha256Of hashes through this method, so equal bytes give the same text from both.
            using (var sha = SHA256.Create()) return Pem.Hex(sha.ComputeHash(bytes));
        }

        /// <summary>SHA-256 of what a file holds now, or null when it cannot be read.</summary>
        public static string Sha256Of(string file)
        {
            // Share what IIS is doing to the file, or not read it at all.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Far more than any record against which it is compared, so an enormous file is someone else's.
                if (stream.Length > MaxOwnBytes) return null;

                // Length is at most 4096 here, so the array size cannot overflow. The loop repeats
                // because Read may return fewer bytes than asked. If the file shrinks while being
                // read, the result is null rather than a hash of partial content.
                var bytes = new byte[stream.Length];
                int filled = 0;
                while (filled < bytes.Length)
                {
                    int read = stream.Read(bytes, filled, bytes.Length - filled);
                    if (read <= 0) break;
                    filled += read;
                }
                return filled == bytes.Length ? Sha256(bytes) : null;
            }
        }

        /// <summary>
        /// A null on either side is never the same path, even when both are null.
        /// </summary>
        public static bool SamePath(string a, string b) => a != null && b != null && string.Equals(a, b, PathComparison);

        /// <summary>A junction or symbolic link.</summary>
        private static bool IsLink(string path)
        {
            // The ReparsePoint attribute marks both junctions and symbolic links. A missing path
            // is not a link. Other IO errors propagate to FileFor's catch.
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }

        private static string Normal(string path)
        {
            // Trailing separators are stripped, so "C:\site\" becomes "C:\site". A drive root such
            // as "C:\" is kept whole, because trimming would leave "C:", which names the drive's
            // current directory.
            string full = Path.GetFullPath(path);
            string drive = Path.GetPathRoot(full) ?? "";
            return full.Length <= drive.Length ? full : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// A root that already ends in a separator, such as a drive root, is used as the prefix
        /// unchanged.
        /// </summary>
        private static bool Inside(string root, string path) => path.StartsWith(root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? root : root + Path.DirectorySeparatorChar, PathComparison);

        /// <summary>Local and absolute in the operating system this runs on. A drive path, '\' or '/' after the colon.</summary>
        private static bool LocalAbsolute(string path)
            => Regex.IsMatch(path, @"\A[A-Za-z]:[\\/]")
            || (!Windows && path.StartsWith("/", StringComparison.Ordinal) && !path.StartsWith("//", StringComparison.Ordinal));

        /// <summary>
        /// Matches Locate(out string), so that method can be passed where a Locator is expected.
        /// </summary>
        public delegate string Locator(out string why);
    }

    /// <summary>
    /// Refused to write: the path computed for a validation file is not safe.
    /// </summary>
    public sealed class UnsafePathException : IOException
    {
        /// <summary>
        /// Derives from IOException, so a caller catching IOException also receives refusals.
        /// </summary>
        public UnsafePathException(string message) : base(message) { }
    }
}
