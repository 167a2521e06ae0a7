/*
 * Holds one show-or-hide flag for each month overview column. The flags are plain bools, so they
 * all start false, and a new instance hides every column until they are set.
 */
namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The columns of the month overview a user has chosen to show.
    /// </summary>
    public class MonthOverviewColumnsView
    {
        /// <summary>
        /// The CO flags here and the GO flags below come in trios (booking, rounded, evaluated),
        /// and each flag is switched on its own.
        /// </summary>
        public bool ShowCOBooking { get; set; }
        public bool ShowCORounded { get; set; }
        public bool ShowCOEvaluated { get; set; }
        public bool ShowGOBooking { get; set; }
        public bool ShowGORounded { get; set; }
        public bool ShowGOEvaluated { get; set; }
        public bool ShowAbsence { get; set; }
        public bool ShowTRProfile { get; set; }
        public bool ShowBreak { get; set; }
        public bool ShowTargetTime { get; set; }
        public bool ShowPresent { get; set; }
        public bool ShowFlexitimeDay { get; set; }
        public bool ShowTimeAdd { get; set; }
        public bool ShowFlexitimeAdd { get; set; }
        public bool ShowFlexitimeMonth { get; set; }
        public bool ShowFlexitimeTotal { get; set; }
    }
}
