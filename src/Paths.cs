/*
 * Derives every file and folder location the service uses from one data root. When none is given,
 * the root defaults to a fixed folder under the machine-wide application data directory. Every
 * property is computed from Data on each call, so all of them follow whatever root the constructor
 * received. Nothing here creates a folder or a file.
 */
using System;
using System.IO;

namespace RaltaLio {

    /// <summary>Where state, logs and secrets live, under the machine's own data folder.</summary>
    public sealed class Paths {

        public readonly string Data;

        public Paths(string data = null) {
            // A given path replaces the whole root, and a null argument falls back to the default;
            // this only builds the path.
            Data = data ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorlaNor", "SSLUpdater");
        }

        public string State { get { return Path.Combine(Data, "state.json"); } }
        public string Logs { get { return Path.Combine(Data, "logs"); } }
        public string Work { get { return Path.Combine(Data, "work"); } }

        /// <summary>The public folder, and the status file in it.</summary>
        public string Public { get { return Path.Combine(Data, "public"); } }
        /// <summary>
        /// The status file sits inside Public, not directly under Data.
        /// </summary>
        public string Status { get { return Path.Combine(Public, "status.txt"); } }

        /// <summary>Where releases are kept for updating.</summary>
        public string Updates { get { return Path.Combine(Data, "updates"); } }

        /// <summary>The marker file written when credentials are updated.</summary>
        public string CredentialsUpdatedMarker { get { return Path.Combine(Data, "credentials-updated"); } }

        /// <summary>
        /// Each secret is a single file named after it: Secret("x") gives the path x.bin under
        /// Data.
        /// </summary>
        public string Secret(string name) { return Path.Combine(Data, name + ".bin"); }
    }
}
