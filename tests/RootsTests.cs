/*
 * The pinned roots load from the embedded resources and are handed out per kind of path.
 */
using System.Linq;
using Xunit;

namespace RaltaLio.Tests {

    public class RootsTests {

        [Fact]
        public void TheSixRootsLoad() {
            Assert.Equal(new[] {
                "ISRG Root X1", "ISRG Root X2", "(STAGING) Pretend Pear X1", "(STAGING) Bogus Broccoli X2",
                "USERTrust RSA Certification Authority", "Sectigo Public Server Authentication Root R46" },
                Roots.Names(true).ToArray());
            Assert.Equal(2, Roots.LetsEncrypt(false).Count);
            Assert.Equal(4, Roots.Endpoint.Count);
        }
    }
}
