/*
 * ServiceControl, WindowsService and Management through the sc.exe stand-in, with Management's
 * registry flag in Mono's registry and this host's instance id from the imds.py stand-in.
 */
using System;
using System.IO;
using Xunit;

namespace RaltaLio.Tests {

    /// <summary>
    /// Runs with the "Process" collection because the tests share environment variables, the
    /// registry key and the service state folder.
    /// </summary>
    [Collection("Process")]
    public class NetworkingTests {

        /// <summary>
        /// The stubbed sc keeps each service as a file named after it under SC_STATE_DIR, holding
        /// "STATE STARTTYPE". Install writes it with a newline, and Service trims that off.
        /// </summary>
        static string ServiceFile(string name) { return Path.Combine(Environment.GetEnvironmentVariable("SC_STATE_DIR"), name); }
        static string Service(string name) { return File.ReadAllText(ServiceFile(name)).Trim(); }
        static void Install(string name, string state) { File.WriteAllText(ServiceFile(name), state + "\n"); }

        /// <summary>
        /// Exists is false until a state file for the service appears.
        /// </summary>
        [Fact]
        public void ServiceControlDrivesTheUpdatersService() {
            using (Env.Stubs()) {
                Assert.False(ServiceControl.Exists);
                Install(ServiceControl.Name, "RUNNING auto");
                Assert.True(ServiceControl.Exists);
                Assert.True(ServiceControl.Running);

                // The start type is set to disabled before stopping. Stop waits up to 10 s for the
                // STOPPED state.
                ServiceControl.SetAutomatic(false);
                Assert.True(ServiceControl.Stop(TimeSpan.FromSeconds(10)));
                Assert.False(ServiceControl.Running);
                Assert.Equal("STOPPED disabled", Service(ServiceControl.Name));
                ServiceControl.Start();                    // disabled: 1058, stays stopped
                Assert.False(ServiceControl.Running);

                // The service has to be re-enabled before Start can bring it back to RUNNING.
                ServiceControl.SetAutomatic(true);
                ServiceControl.Start();
                ServiceControl.Start();                    // already running: 1056 is no failure
                Assert.Equal("RUNNING auto", Service(ServiceControl.Name));
            }
        }

        /// <summary>
        /// WindowsService works on any service name. State gives only the state word, and gives
        /// null for a service that does not exist. Start on a disabled service returns false once
        /// its timeout passes.
        /// </summary>
        [Fact]
        public void WindowsServiceStartsAndStopsAnyService() {
            using (Env.Stubs()) {
                Install("FMS", "STOPPED auto");
                Install("Off", "STOPPED disabled");
                Assert.Equal("STOPPED", WindowsService.State("FMS"));
                Assert.True(WindowsService.Start("FMS", TimeSpan.FromSeconds(10)));
                Assert.Equal("RUNNING", WindowsService.State("FMS"));
                Assert.True(WindowsService.Stop("FMS", TimeSpan.FromSeconds(10)));
                Assert.Equal("STOPPED", WindowsService.State("FMS"));
                Assert.False(WindowsService.Start("Off", TimeSpan.FromSeconds(1)));
                Assert.Null(WindowsService.State("Nope"));
            }
        }

        /// <summary>
        /// The Endpoint points at a closed port, so calls to it cannot connect. The hand-over still
        /// finishes: it sets the registry flag, disables and stops the updater's service, and
        /// writes paths.State. The take-back reverses the flag and the service.
        /// </summary>
        [Fact]
        public void ManagementHandsSslToTheCustomerAndBack() {
            using (var env = Env.Stubs())
            using (var registry = new RegistryScope(Config.KeyPath))
            using (var imds = Server.Imds()) {
                env.Set("RALTALIO_IMDS", imds.Url);
                using (var k = registry.Open(true)) k.SetValue("Endpoint", "https://127.0.0.1:" + UpdaterTests.ClosedPort() + "/");
                Install(ServiceControl.Name, "RUNNING auto");
                var paths = new Paths(Temp.Folder());

                Assert.Equal("", Management.HandToCustomer(paths));
                Assert.True(Management.CustomerManaged);
                Assert.Equal("STOPPED disabled", Service(ServiceControl.Name));
                Assert.True(File.Exists(paths.State));

                Management.NorlanorManages(paths);
                Assert.False(Management.CustomerManaged);
                Assert.Equal("RUNNING auto", Service(ServiceControl.Name));
            }
        }

        /// <summary>
        /// paths.State holds "{", which is not valid JSON, so the take-back throws. The flag stays
        /// set and the service stays disabled, so both change only after the state is read, and a
        /// later call can try again.
        /// </summary>
        [Fact]
        public void ATakeBackThatThrowsIsLeftForARetry() {
            using (Env.Stubs())
            using (var registry = new RegistryScope(Config.KeyPath)) {
                Install(ServiceControl.Name, "STOPPED disabled");
                // A DWord of 1 under CustomerManaged stands for a hand-over that has already
                // happened.
                using (var k = registry.Open(true)) k.SetValue("CustomerManaged", 1, Microsoft.Win32.RegistryValueKind.DWord);
                var paths = new Paths(Temp.Folder());
                File.WriteAllText(paths.State, "{");

                Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => Management.NorlanorManages(paths));
                Assert.True(Management.CustomerManaged);
                Assert.Equal("STOPPED disabled", Service(ServiceControl.Name));
            }
        }
    }
}
