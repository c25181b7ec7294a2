/*
 * What the tests share: the collection for tests that change process-wide state (environment
 * variables, the registry, Log's folder), which runs alone, and a fresh temporary folder.
 */
using System;
using System.IO;
using Xunit;

namespace RaltaLio.Tests {

    [CollectionDefinition("Process", DisableParallelization = true)]
    public sealed class ProcessCollection { }

    public static class Temp {
        /// <summary>A new, empty folder under the system's temporary folder.</summary>
        public static string Folder() {
            var d = Path.Combine(Path.GetTempPath(), "raltalio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
