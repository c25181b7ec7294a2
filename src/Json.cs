/*
 * Reads one JSON object from text. Times are kept as the strings they were written as, so that a
 * value read back with a (string) cast is exactly what was stored. Text that is not one object
 * throws a Newtonsoft.Json.JsonException.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RaltaLio {

    /// <summary>JSON objects read from text, with date-like strings left as strings.</summary>
    public static class Json {

        public static JObject Parse(string text) {
            // DateParseHandling.None keeps "2026-01-02T03:04:05Z" a string token rather than a
            // DateTime, which would lose its exact form on the way back out.
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None }) {
                var o = JObject.Load(reader);
                // Anything after the object, such as a second object, is refused.
                if (reader.Read()) throw new JsonReaderException("more after the object");
                return o;
            }
        }
    }
}
