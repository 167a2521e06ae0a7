namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Login details of the current user: the name used to log in and the TimeCard user name.
    /// </summary>
    public class UserLoginData
    {
        public string LoginUsername { get; set; }
        public string TimeCardUsername { get; set; }
        public int LoginMode { get; set; }

        /// <summary>
        /// PersonnelId when login was done through a keyid.
        /// </summary>
        public int LoginPersonId { get; set; }
    }
}
