using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A correction application as the page sends it: the person and day, what to change (Type, see
    /// CorrAppType) and the change: bookings, the break rule, the evaluation span (From, To as
    /// "hh:mm" or "hhmm") or the working profile; with a comment.
    /// </summary>
    public class CorrAppRequestView
    {
        public int PersonId { get; set; }
        public DateTime Date { get; set; }
        public int Type { get; set; }
        public List<CorrAppBookingView> CorrAppBookings { get; set; }
        public bool? Breakrule { get; set; }
        public int? Evaluation { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public int? WorkingProfile { get; set; }
        public string Description { get; set; }
    }
}
