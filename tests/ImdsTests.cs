/*
 * This host's instance id from the imds.py stand-in, reached through RALTALIO_IMDS, and the
 * back-off after a failed reading.
 */
using System;
using System.Net;
using System.Reflection;
using Xunit;

namespace RaltaLio.Tests {

    /// <summary>
    /// Runs with the "Process" collection because each test changes the RALTALIO_IMDS environment
    /// variable.
    /// </summary>
    [Collection("Process")]
    public class ImdsTests {

        /// <summary>The transport Imds.Machine is bound to: one request to the metadata service.</summary>
        static readonly Imds.Send Http = (Imds.Send)Delegate.CreateDelegate(typeof(Imds.Send),
            typeof(Imds).GetMethod("Http", BindingFlags.NonPublic | BindingFlags.Static));

        /// <summary>
        /// The server answers only requests that carry a token, so both readings below must fetch
        /// one first. Imds.Machine is built on the same transport and finds the server through
        /// RALTALIO_IMDS.
        /// </summary>
        [Fact]
        public void TheMachineReadsItsIdByImdsV2() {
            using (var imds = Server.Imds(v2Only: true))
            using (new Env().Set("RALTALIO_IMDS", imds.Url)) {
                Assert.Equal(Server.InstanceId, new Imds(Http).InstanceId());
                Assert.Equal(Server.InstanceId, Imds.Machine.InstanceId());
            }
        }

        [Fact]
        public void WithoutATokenItFallsBackToImdsV1() {
            using (var imds = Server.Imds())
            using (new Env().Set("RALTALIO_IMDS", imds.Url)) {
                // The delegate's first argument is the HTTP method. Every PUT throws, so no token
                // is ever obtained, and the reader must still get the id with plain requests.
                Imds.Send noToken = (m, p, h, v) => m == "PUT" ? throw new WebException("token refused") : Http(m, p, h, v);
                Assert.Equal(Server.InstanceId, new Imds(noToken).InstanceId());
            }
        }

        /// <summary>
        /// A failed reading makes two Send calls. At 14 minutes after it, the count stays at 2, so
        /// no request is sent. At 15 minutes it reaches 4, so the back-off ends somewhere after 14
        /// minutes and by 15.
        /// </summary>
        [Fact]
        public void AnAnswerThatIsNoIdFailsAndBacksOff() {
            using (var imds = Server.Imds("not-an-id"))
            using (new Env().Set("RALTALIO_IMDS", imds.Url)) {
                int calls = 0;
                var now = TimeSpan.FromMinutes(10);
                // The second argument is the reader's clock. It returns the captured now, so
                // moving now with += moves time for the reader without any waiting.
                var reader = new Imds((m, p, h, v) => { calls++; return Http(m, p, h, v); }, () => now);
                Assert.Null(reader.InstanceId());
                Assert.Equal(2, calls);
                now += TimeSpan.FromMinutes(14);
                Assert.Null(reader.InstanceId());
                Assert.Equal(2, calls);
                now += TimeSpan.FromMinutes(1);
                Assert.Null(reader.InstanceId());
                Assert.Equal(4, calls);
            }
        }
    }
}
