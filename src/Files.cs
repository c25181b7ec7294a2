/*
 * Writes a whole file so that a reader sees either the old content or the new, never a part. The
 * bytes go to a temporary file beside the target, are flushed to disk, and the temporary file is
 * then moved into place. On failure the old file stays whole and the temporary file is removed.
 */
using System;
using System.IO;

namespace RaltaLio {

    /// <summary>Atomic file writes, for state and secrets.</summary>
    public static class Files {

        public static void WriteAtomic(string path, byte[] bytes) {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            // Beside the target, so the move stays on one volume; the GUID keeps two writers apart.
            string temporary = Path.Combine(folder, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                // File.Replace needs the target to exist, and File.Move needs it not to.
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            } finally {
                // Only left behind when the write or the move failed.
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
