/*
 * Data carried as JSON between client and server: an account's credentials, and an app name with
 * its version number as text.
 */
namespace Versioning.NetModel
{
    public class LoginModel
    {
        public string Username { get; set; }

        public string Password { get; set; }
    }

    public class AlphaVersionInfo
    {
        public AlphaVersionInfo(string AppName)
        {
            this.AppName = AppName;
        }

        public string AppName { get; set; }

        public string VersionNumber { get; set; }
    }
}
