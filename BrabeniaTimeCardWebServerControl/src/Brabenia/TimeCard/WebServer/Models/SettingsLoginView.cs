/*
 * Carries the sign-in settings as one flat set. Whichever LoginMode is chosen, the fields for the
 * other modes travel along too.
 */
namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The sign-in settings: the mode (1 password, 2 Windows/LDAP, 3 Entra ID) and what each needs.
    /// </summary>
    public class SettingsLoginView
    {
        public bool WebserverUrlKnown { get; set; }
        public bool StrongPassword { get; set; }
        /// <summary>
        /// An int, not an enum, so values other than 1, 2 and 3 are not rejected by this type.
        /// </summary>
        public int LoginMode { get; set; }
        public bool WinAuthActive { get; set; }
        public int PortWinAuth { get; set; }
        public string LDAPConnectionString { get; set; }
        public bool LDAPAuthActive { get; set; }
        public string LDAPUsername { get; set; }
        public string LDAPPassword { get; set; }
        public int PortEntraAuth { get; set; }
        public string AzureAppID { get; set; }
        public string AzureAppSecret { get; set; }
        public string AzureTenantID { get; set; }
        public string TimeCardGOAppID { get; set; }
    }
}
