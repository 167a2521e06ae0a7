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
        public string KeyEmployeeIdAlpha { get; set; }
        public string KeyContactPersonId { get; set; }
        public string KeyCloseDate { get; set; }
        public string KeyEntraAppId { get; set; }
        public string KeyEntraAppSecret { get; set; }
        public string KeyExchangeSyncDomainNames { get; set; }
        public string KeyFileAttachmentPath { get; set; }
        public string KeyDefaultHolidayProfile { get; set; }
        public string eAURequired { get; set; }
        public string KeyMonthlyAverage { get; set; }
        public string KeyPrjAutoend { get; set; }
        public string KeyBalanceFuture { get; set; }
        public string CalculationCurrentlyRunning { get; set; }
    }
}
