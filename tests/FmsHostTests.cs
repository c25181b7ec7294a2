/*
 * FileMaker Server found through the registry, and its admin tool run through the fmsadmin
 * stand-in in stubs/FileMaker Server.
 */
using System;
using System.IO;
using Xunit;

namespace RaltaLio.Tests {

    [Collection("Process")]
    public class FmsHostTests {

        static readonly string Install = Path.Combine(Server.Folder, "FileMaker Server");

        /// <summary>Registers the stand-in's installation under HKLM, as FileMaker Server's installer does.</summary>
        static RegistryScope Registered() {
            var scope = new RegistryScope(@"SOFTWARE\FileMaker");
            using (var k = scope.Open(true))
            using (var s = k.CreateSubKey(@"FileMaker Server\21.0\Services")) s.SetValue("InstallLocation", Install);
            return scope;
        }

        [Fact]
        public void LocateFindsTheRegisteredInstallation() {
            using (Registered()) {
                var host = FmsHost.Locate();
                Assert.Equal(Install + "\\", host.Root);
                Assert.True(File.Exists(host.FmsAdminExe));
            }
            Assert.Null(FmsHost.Locate());
        }

        [Fact]
        public void AdminRunsFmsadmin() {
            using (Env.Stubs())
            using (Registered()) {
                string state = Environment.GetEnvironmentVariable("FMSADMIN_STATE_DIR");
                File.WriteAllText(Path.Combine(state, "account"), "admin\nsecret pw\n");
                File.WriteAllText(Path.Combine(state, "clients"), "Alice 10.0.0.5\nBob 10.0.0.6\n");
                File.WriteAllText(Path.Combine(state, "running"), "");
                var host = FmsHost.Locate();

                var r = host.Admin(new Credentials { User = "admin", Password = "secret pw" }, 30000, "list", "clients");
                Assert.True(r.Ok, r.Output);
                Assert.Equal(2, FmsHost.CountClients(r.Output));

                // The refusal names "Access", so a password of that word shows the masking.
                r = host.Admin(new Credentials { User = "admin", Password = "Access" }, 30000, "list", "clients");
                Assert.True(FmsHost.Refused(r));
                Assert.Contains("***", r.Output);
                Assert.DoesNotContain("Access", r.Output);

                File.Delete(Path.Combine(state, "running"));
                r = host.Admin(new Credentials { User = "admin", Password = "secret pw" }, 30000, "list", "clients");
                Assert.True(FmsHost.NotRunning(r));
                Assert.False(FmsHost.Refused(r));
            }
        }
    }
}
