using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A booking as the web and app forms send it: the person, day and time, its kind
    /// (ManualBookingType), the reason, project and work operation, a comment, and the position of
    /// the device (texts with point or comma).
    /// </summary>
    public class BookingManualView
    {
        public int PersonId { get; set; }
        public int Type { get; set; }
        public DateTime BookingDate { get; set; }
        public DateTime BookingTime { get; set; }
        public bool UseServerTime { get; set; }
        public bool? IsOfflineBooking { get; set; }
        public bool IsFromAddBooking { get; set; }
        public int AbsenceId { get; set; }
        public int ProjectId { get; set; }
        public int WorkOperationId { get; set; }
        public string Comment { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string Accuracy { get; set; }
    }
}
