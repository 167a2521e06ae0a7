using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A recorded change of a booking: when, what (eAction), the column and its new value, by whom.
    /// </summary>
    public class BookingHistoryView
    {
        public int Id { get; set; }
        public DateTime Created { get; set; }
        public string Action { get; set; }
        public string Column { get; set; }
        public string NewValue { get; set; }
        public string User { get; set; }
    }
}
