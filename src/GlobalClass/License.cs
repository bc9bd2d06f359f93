using LicenseServer;

namespace CalvoMex.GlobalClass
{
    /// <summary>
    /// Licence of the user: e-mail and key, checked by the licence server.
    /// </summary>
    public class License
    {
        public bool Activated;
        public bool Special_LANDELIA_User;

        public bool CheckLicense(string email, string key)
        {
            return new LicenseServerClient().Validate(email, key, out _);
        }

        public void SetActivateData(string email, string key)
        {
            Activated = new LicenseServerClient().Validate(email, key, out Special_LANDELIA_User);
            Special_LANDELIA_User = Activated && Special_LANDELIA_User;
        }
    }
}
