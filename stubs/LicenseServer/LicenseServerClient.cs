// Stand-in for the licence server's client. The server cannot be had here, so it refuses every e-mail and key.
namespace LicenseServer
{
    public class LicenseServerClient
    {
        /// <summary>Asks the server whether the key is valid for the e-mail; always refused.</summary>
        public bool Validate(string email, string key, out bool specialUser)
        {
            specialUser = false;
            return false;
        }
    }
}
