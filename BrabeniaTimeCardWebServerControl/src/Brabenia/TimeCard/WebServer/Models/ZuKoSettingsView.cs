namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The alarm settings of the access control: when the terminals are updated daily (hhmm or
    /// hh:mm), whether a locked key and data not transmitted raise an alarm, after how many
    /// refused accesses one is raised, and the message profile alarms go to (-1: none).
    /// </summary>
    public class ZuKoSettingsView
    {
        public string UpdateTime { get; set; }
        public bool LockedKey { get; set; }
        public int InvalidAccess { get; set; }
        public bool NotTransmitted { get; set; }
        public int MessageProfile { get; set; }
    }
}
