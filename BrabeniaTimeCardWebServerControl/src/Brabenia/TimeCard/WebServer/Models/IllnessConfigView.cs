namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The illness settings: the days of illness after which a certificate is needed, the days
    /// after which a requested certificate is overdue, the message profiles of illness messages and
    /// of eAU errors, whether inconsistent days are reported, and the eAU manager's port.
    /// </summary>
    public class IllnessConfigView
    {
        public int AURequiredPeriod { get; set; }
        public int AUOverduePeriod { get; set; }
        public int MessageProfile { get; set; }
        public int AUErrorProfile { get; set; }
        public bool AUInconsistent { get; set; }
        public int EAUPort { get; set; }
    }
}
