/*
 * Supplies a fixed list of public keys built into the program; changing which keys are accepted
 * means editing this array and rebuilding.
 */
namespace RaltaLio {
// The update signing keys, as base64 SubjectPublicKeyInfo.
public static class UpdateKeys {
    /// <summary>
    /// Each entry is one whole key; the first is written as concatenated literals, which the
    /// compiler joins into a single string.
    /// </summary>
    public static readonly string[] Spki = {
        "MII" + "BojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA48rC2mKaciZKwMCpYDHHsw9ScfTfy7lRHTO03YDtGOPHG6Z12ZunSu" +
        "xDDUbn+sZ+6K1Q0zK8MeX+REtoJMVLWiuI4Re6Cku5CmMrGjNlDPXR306MtVAiAyJ0txYw0mxrq3p45n88pgPFR1sb6y+OuGmYEMP9" +
        "Bepr+21Bu7/MiMfZcb55fk3IMQ77fi/EK5LQ+o6usSsK2uQQHTLN2Sc22WJsd0ye1KpN81QLt+a17vjFa36BOVRl+fGoA11H7y3fV3" +
        "jtOhOiQqiJYqokuiMHko41n3xy4pKW8zuVx308MoihZ6+b04mDrTrpn+OxJ34UGByL5F+p6DC5E8yPqk6pK+WpxFKXYBU44oCChR" +
        "jzZgI3bKQlDLLDLVD3U/K2SrOV3xn6Q4YlMz7mwjO5FX1+wPB1BE8yxevdfBbmPvymVziDq2LV4bzzYXpC/Z4+x7f8UaPr7N8uDfO9" +
        "deSsEOCurF5KwPNh+ghc8Nio5cj1QylhNQaCuwbPBnG3vCu5tLLPAgMBAAE=",
    };
}
} // namespace RaltaLio
