/*
 * Holds the account that FileMaker Server's admin tool is run with. FmsHost.Admin passes both
 * values on the command line and keeps the password out of the captured output.
 */
namespace RaltaLio {

    /// <summary>A FileMaker Server admin account: its name and its password.</summary>
    public sealed class Credentials {
        public string User, Password;
    }
}
