namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// An entrance: its device (none: null or 0), how long the door opener signals, its office
    /// mode, its open and alarm times (tblAC_PERMISSION ids), and whether accesses were booked at
    /// it (IsUsed).
    /// </summary>
    public class ACAccessView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int? Device { get; set; }
        public int OpenSignalInSec { get; set; }
        public bool OfficeMode { get; set; }
        public int[] OpenTimes { get; set; }
        public int[] AlarmTimes { get; set; }
        public bool IsUsed { get; set; }
    }
}
