using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A day of a person to look at: its bookings do not pair (Type 1), no booking on a working day
    /// (Type 2), or the time booked breaks the day's limit (Type 3).
    /// </summary>
    public class InconsistentBookingView
    {
        public int Id { get; set; }
        public int PersonId { get; set; }
        public string Name { get; set; }
        public string PersonNo { get; set; }
        public string Department { get; set; }
        public DateTime Date { get; set; }
        public int Type { get; set; }
        public string Text { get; set; }
    }
}
