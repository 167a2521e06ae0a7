using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Whether a person may ask for a correction of a day: an open correction of it, a closed
    /// month, a day before the recording began, and the booking day's span.
    /// </summary>
    public class CorrAppDateView
    {
        public int personId { get; set; }
        public DateTime Date { get; set; }
        public bool IsCorrAppAvailable { get; set; }
        public bool IsBookingtimeRangeShifted { get; set; }
        public bool IsMonthClosed { get; set; }
        public bool IsBeforeRecordingBegin { get; set; }
        public DateTime BookingtimeStart { get; set; }
        public DateTime BookingtimeEnd { get; set; }
    }
}
