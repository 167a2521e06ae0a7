using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A booking of a correction application: what to do with it (ChangeType, see
    /// CorrAppChangeType), the booking concerned, its time and kind as the page numbers them
    /// (BookingType: 1 come, 2 go, 3 project begin, 4 project end, 9 and 17 absence begin and end),
    /// its project, work operation or absence, and a comment.
    /// </summary>
    public class CorrAppBookingView
    {
        public int ChangeType { get; set; }
        public int? BookingId { get; set; }
        public DateTime Bookingtime { get; set; }
        public int BookingType { get; set; }
        public int? ProjectId { get; set; }
        public int? WorkoperationId { get; set; }
        public int? AbsenceId { get; set; }
        public string AbsenceName { get; set; }
        public bool? Begin { get; set; }
        public string Description { get; set; }
    }
}
