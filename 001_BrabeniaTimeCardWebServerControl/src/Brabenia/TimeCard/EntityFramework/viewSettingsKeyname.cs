namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The keys under which tblSETTINGS holds the program's settings (an SQLite view of one row).
    /// </summary>
    public partial class viewSettingsKeyname
    {
        public int Id { get; set; }
        public string KeyLoginMode { get; set; }
        public string KeyWinAuthActive { get; set; }
        public string KeyWinAuthPort { get; set; }
        public string KeyEntraAuthPort { get; set; }
        public string KeyRequireStrongPassword { get; set; }
        public string KeyDomainName { get; set; }
        public string KeyTimeCardGOAppID { get; set; }
        public string KeyDbVersion { get; set; }
        public string KeyMaxLoginFailures { get; set; }
    }
}
