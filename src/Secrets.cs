/*
 * Stores named JSON objects as files encrypted with DPAPI in machine scope, using a fixed extra
 * entropy. Any process on this host that can read the file and knows the entropy can decrypt it,
 * while another host cannot. Save serializes, protects and writes the file atomically through
 * Files.WriteAtomic. Load reverses those steps and returns null when the file does not exist.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace RaltaLio {
    /// <summary>
    /// Small secrets kept as JSON, protected with the machine's DPAPI key — readable only on this host.
    /// </summary>
    public sealed class Secrets {

        /// <summary>
        /// Changing this value makes every secret saved earlier fail to unprotect.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RaltaLio.v1");
        readonly Paths paths;

        public Secrets(Paths paths) { this.paths = paths; }

        public void Save(string name, JObject value) {
            // Serialized as compact JSON, then encoded as UTF-8 before protection.
            var plain = Encoding.UTF8.GetBytes(value.ToString(Newtonsoft.Json.Formatting.None));
            var sealed_ = ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
            Files.WriteAtomic(paths.Secret(name), sealed_);
        }

        public JObject Load(string name) {
            var f = paths.Secret(name);
            // A missing file gives null, while a file that fails to decrypt throws from Unprotect.
            if (!File.Exists(f)) return null;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(f), Entropy, DataProtectionScope.LocalMachine);
            return Json.Parse(Encoding.UTF8.GetString(plain));
        }

        public bool Exists(string name) { return File.Exists(paths.Secret(name)); }
        /// <summary>
        /// Deleting a secret that does not exist does nothing.
        /// </summary>
        public void Delete(string name) { var f = paths.Secret(name); if (File.Exists(f)) File.Delete(f); }
    }
}
