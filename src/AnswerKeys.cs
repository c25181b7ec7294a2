/*
 * Holds the base64 SubjectPublicKeyInfo keys that signed answers are checked against, and their
 * SHA-256 key ids, computed once from those keys through SignedAnswer.KeyIds.
 */
namespace RaltaLio {

    /// <summary>The answer keys this release trusts, and their key ids.</summary>
    public static class AnswerKeys {

        public static readonly string[] Spki = { @"MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA4HXedElKL5RPdRuOvxRfhz/ge5QqxJ7TjAofXF3JqBYoyWkJ3UDKozvd9U3JD6WUzhLTpDDpx39v8GU0vcFks/Pb2kW60+JT0WTJ4JzNSCtL3mH7gqWKHhVS6V5RGLYgI+Pejj5gvIguggAI1w5plJvvfxQFkYjICMYJcZXcmbTi2gHC/mcgFKayH3GihjJYXJmh3mh8OXQGKii7A4z8o3QefrxX9QalcHcYycqL5V0dOnzxH0gIwJI2vM8oBDdbN+qRPnDxlvrU/dcNh6xPv4WRJ3KAPfLA8jQOOapSTUfYXWwEJ7iLyQTuscrIerL4mdaWMf7MG1plLB5D3bAaNXXsI8D2BJqp351+msMGRKDLpyxD1u4qil6l/WBBnFws0P/8dQG0KEWcmnCwXChWKJdwn2L95qzUEX/V99ymrIyGgTlhj/qUvVv2tABe8vcMuXUON5on88HgakDlf5OB/gHfyPzA1GccCj735Tsqc3uY1RR3g/MtGKx5yCMqCbHRAgMBAAE=" };
        /// <summary>
        /// A key that fails to parse is logged and left out of Ids but stays in Spki, so the two
        /// arrays need not line up one to one.
        /// </summary>
        public static readonly string[] Ids = SignedAnswer.KeyIds(Spki);
    }
}
