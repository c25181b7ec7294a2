/*
 * HTTP.sys bindings through the netsh stand-in.
 */
using System.Linq;
using Xunit;

namespace RaltaLio.Tests {

    [Collection("Process")]
    public class HttpSysTests {

        const string AppId = "{4dc3e181-e14b-4a21-b022-59fc669b0914}";

        [Fact]
        public void ReadAndRebindTheBindings() {
            using (Env.Stubs()) {
                Assert.True(HttpSys.Rebind(new HttpSys.Binding { IpPort = "0.0.0.0:443", Hash = "aa11", AppId = AppId }));
                Assert.True(HttpSys.Rebind(new HttpSys.Binding { IpPort = "0.0.0.0:16000", Hash = "BB22", AppId = AppId, Store = "WebHosting" }));
                var read = HttpSys.Read();
                Assert.Equal(new[] { "0.0.0.0:16000", "0.0.0.0:443" }, read.Keys.OrderBy(k => k).ToArray());
                Assert.Equal("bb22", read["0.0.0.0:16000"].Hash);
                Assert.Equal("WebHosting", read["0.0.0.0:16000"].Store);
                Assert.Equal("My", read["0.0.0.0:443"].Store);

                var b = read["0.0.0.0:443"];
                b.Hash = "cc33";
                Assert.True(HttpSys.Rebind(b));
                Assert.Equal("cc33", HttpSys.Read()["0.0.0.0:443"].Hash);
            }
        }
    }
}
