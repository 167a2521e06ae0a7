using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A row of the access log: when, who, at which entrance, with which key, and what happened.
    /// </summary>
    public class ACBookingView
    {
        public int Id { get; set; }
        public DateTime BookingTime { get; set; }
        public string Person { get; set; }
        public string Access { get; set; }
        public string AccessKey { get; set; }
        public int Reason { get; set; }
        public string ReasonText { get; set; }
    }
}
