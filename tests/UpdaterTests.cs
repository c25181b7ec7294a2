/*
 * Updater's sweep of the validation files on a temporary IIS configuration, with the endpoint on a
 * closed local port so that telling it fails and is only logged.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RaltaLio.Tests {

    /// <summary>
    /// Both IisSite and these tests change windir for the whole process, so they run alone with the
    /// other "Process" tests.
    /// </summary>
    [Collection("Process")]
    public class UpdaterTests {

        /// <summary>A local port nothing listens on.</summary>
        public static int ClosedPort() {
            // Port 0 lets the system choose a free loopback port. Stopping the listener closes it
            // again, so connections to it are refused.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Points windir at a temporary Windows folder whose applicationHost.config gives FMWebSite
        /// a temporary root, and returns that root. The caller puts windir back.
        /// </summary>
        public static string IisSite() {
            // This builds the folder layout System32\inetsrv\config under a fake windir.
            string win = Temp.Folder(), site = Temp.Folder(), config = Path.Combine(win, "System32", "inetsrv", "config");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "applicationHost.config"),
                "<configuration><system.applicationHost><sites><site name=\"FMWebSite\" id=\"2\">" +
                "<application path=\"/\"><virtualDirectory path=\"/\" physicalPath=\"" + site + "\" /></application>" +
                "</site></sites></system.applicationHost></configuration>");
            // The old windir is not saved here; each caller reads it first and restores it in a
            // finally block.
            Environment.SetEnvironmentVariable("windir", win);
            return site;
        }

        [Fact]
        public void HandOverDeletesOnlyTheFilesStillOurs() {
            string windir = Environment.GetEnvironmentVariable("windir");
            try {
                string site = IisSite();
                var paths = new Paths(Temp.Folder());
                var state = new JArray();
                // Place writes the text "now" to the site, and records the hash of "written" in
                // the state, or records nothing when "written" is null. Differing texts therefore
                // stand for a file changed since it was recorded.
                string Place(string hex, string written, string now) {
                    string url = "/.well-known/pki-validation/" + hex + ".txt";
                    string file = WebRoot.Write(site, url, Encoding.ASCII.GetBytes(now), false);
                    if (written != null) state.Add(new JObject { ["path"] = url, ["sha256"] = WebRoot.Sha256(Encoding.ASCII.GetBytes(written)) });
                    return file;
                }
                // Three cases: recorded and unchanged, recorded but changed, and never recorded.
                string ours = Place(new string('A', 32), "ours", "ours");
                string changed = Place(new string('B', 32), "ours", "someone else's");
                string unrecorded = Place(new string('C', 32), null, "not recorded");
                File.WriteAllText(paths.State, new JObject { ["validation"] = state }.ToString());

                // Telling the endpoint on the closed port fails. The Imds stub answers a PUT with
                // a token and every other call with the instance id.
                var u = new Updater(paths, new Config(), new EndpointClient("http://127.0.0.1:" + ClosedPort() + "/"),
                                    new Imds((m, p, h, v) => m == "PUT" ? "token" : "i-0123456789abcdef0"));
                // Hand-over still reports success even though the endpoint could not be reached.
                Assert.True(u.HandOverToCustomer());

                Assert.False(File.Exists(ours));
                Assert.True(File.Exists(changed));
                Assert.True(File.Exists(unrecorded));
                // The changed file stays on disk, but its record is still dropped, leaving the
                // validation list empty.
                Assert.Empty((JArray)Json.Parse(File.ReadAllText(paths.State))["validation"]);
            } finally {
                Environment.SetEnvironmentVariable("windir", windir);
            }
        }

        [Fact]
        public void HandOverAndTakeBackReachTheEndpoint() {
            string state = Path.Combine(Temp.Folder(), "endpoint.json");
            // endpoint.py keeps each instance's current state in this JSON file, so the test reads
            // the file after each call.
            using (var endpoint = new Server("endpoint.py", "--state", state)) {
                var u = new Updater(new Paths(Temp.Folder()), new Config(), new EndpointClient(endpoint.Url),
                                    new Imds((m, p, h, v) => m == "PUT" ? "token" : Server.InstanceId));
                Assert.True(u.HandOverToCustomer());
                Assert.Equal("customer-managed", (string)Json.Parse(File.ReadAllText(state))[Server.InstanceId]);
                u.TakeBack();
                Assert.Equal("norlanor-managed", (string)Json.Parse(File.ReadAllText(state))[Server.InstanceId]);
            }
        }
    }
}
