/*
 * FMWebSite's root found in a temporary applicationHost.config, and validation files placed under
 * it safely.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace RaltaLio.Tests {

    /// <summary>
    /// LocateReadsTheSiteFromIisConfiguration changes windir through UpdaterTests.IisSite, so this
    /// class runs with the other "Process" tests.
    /// </summary>
    [Collection("Process")]
    public class WebRootTests {

        const string UrlPath = "/.well-known/pki-validation/0123456789ABCDEF0123456789ABCDEF.txt";

        static string Config(string sites) {
            // Each call writes its configuration into its own fresh folder, so the cases cannot
            // see each other's files.
            string file = Path.Combine(Temp.Folder(), "applicationHost.config");
            File.WriteAllText(file, "<configuration><system.applicationHost><sites>" + sites + "</sites></system.applicationHost></configuration>");
            return file;
        }

        static string Site(string name, string physicalPath) {
            return "<site name=\"" + name + "\"><application path=\"/\"><virtualDirectory path=\"/\" physicalPath=\"" + physicalPath + "\" /></application></site>";
        }

        [Fact]
        public void LocateReadsTheSiteFromIisConfiguration() {
            string windir = Environment.GetEnvironmentVariable("windir");
            try {
                string site = UpdaterTests.IisSite();
                string why;
                // Without a configuration path, Locate finds the file that IisSite placed under
                // the temporary windir.
                Assert.Equal(site, WebRoot.Locate(out why));
                Assert.Null(why);
            } finally {
                Environment.SetEnvironmentVariable("windir", windir);
            }
        }

        [Fact]
        public void LocateRefusesWhatIsNotOneLocalFolder() {
            string root = Temp.Folder(), why;
            // Only %SITEROOT% is expanded. %UNSET% stays in the path, and that is why the later
            // case is refused.
            Func<string, string> expand = s => s.Replace("%SITEROOT%", root);
            // The other site's path is ignored, and the trailing slash is dropped from the
            // returned root.
            Assert.Equal(root, WebRoot.Locate(Config(Site("Default Web Site", "/nowhere") + Site("FMWebSite", "%SITEROOT%/")), expand, out why));

            Assert.Null(WebRoot.Locate(Config(Site("FMWebSite", root) + Site("fmwebsite", root)), expand, out why));
            // Site names are matched without regard to case, so FMWebSite and fmwebsite count as
            // two listings.
            Assert.Equal("IIS lists site FMWebSite 2 times", why);
            Assert.Null(WebRoot.Locate(Config(Site("FMWebSite", "%UNSET%\\web")), expand, out why));
            Assert.Contains("names an environment variable", why);
            Assert.Null(WebRoot.Locate(Config(Site("FMWebSite", "web\\root")), expand, out why));
            Assert.Contains("is not a local absolute path", why);
            Assert.Null(WebRoot.Locate(Path.Combine(root, "none.config"), expand, out why));
            Assert.Contains("does not exist", why);
        }

        [Fact]
        public void FileForRefusesUnsafePaths() {
            string root = Temp.Folder(), why;
            // A trailing slash on the root is accepted, and the URL's slashes become folder
            // separators.
            Assert.Equal(Path.Combine(root, ".well-known", "pki-validation", "0123456789ABCDEF0123456789ABCDEF.txt"), WebRoot.FileFor(root + "/", UrlPath, out why));
            Assert.Null(WebRoot.FileFor(root, "/.well-known/acme-challenge/abc", out why));
            Assert.StartsWith("not a validation path", why);
            // A null root is refused as well.
            Assert.Null(WebRoot.FileFor(null, UrlPath, out why));

            string elsewhere = Temp.Folder();
            // This makes .well-known a symbolic link to another temporary folder; the call must
            // exit with 0.
            Assert.Equal(0, Processes.Run("ln", new[] { "-s", elsewhere, Path.Combine(root, ".well-known") }, 10000).Exit);
            Assert.Null(WebRoot.FileFor(root, UrlPath, out why));
            Assert.EndsWith("is a junction or symbolic link", why);
            // Write refuses the same path by throwing instead of returning null.
            Assert.Throws<UnsafePathException>(() => WebRoot.Write(root, UrlPath, new byte[] { 1 }, false));
        }

        [Fact]
        public void WritePlacesTheFileOnce() {
            string root = Temp.Folder();
            var bytes = Encoding.ASCII.GetBytes("first");
            string file = WebRoot.Write(root, UrlPath, bytes, false);
            Assert.Equal(bytes, File.ReadAllBytes(file));
            Assert.Equal(WebRoot.Sha256(bytes), WebRoot.Sha256Of(file));
            // Without the overwrite flag an existing file is refused, and its content is left as
            // it was.
            Assert.ThrowsAny<IOException>(() => WebRoot.Write(root, UrlPath, Encoding.ASCII.GetBytes("second"), false));
            Assert.Equal(bytes, File.ReadAllBytes(file));
            WebRoot.Write(root, UrlPath, Encoding.ASCII.GetBytes("second"), true);
            Assert.Equal("second", File.ReadAllText(file));
            // After the overwrite the folder holds only the file itself, with no other entry left
            // beside it.
            Assert.Single(Directory.GetFileSystemEntries(Path.GetDirectoryName(file)));

            File.WriteAllBytes(file, new byte[4097]);
            // A file of 4097 bytes gets no hash at all.
            Assert.Null(WebRoot.Sha256Of(file));
            Assert.True(WebRoot.SamePath(file, file));
            // Two nulls do not count as the same path.
            Assert.False(WebRoot.SamePath(null, null));
        }
    }
}
