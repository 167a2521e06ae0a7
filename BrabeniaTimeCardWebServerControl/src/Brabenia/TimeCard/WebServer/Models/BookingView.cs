using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A booking of a day in the bookings list: its time (as the user shows times), kind (eType) and
    /// what it says (Info: the kind, project or reason; "-:--:--" for the day's rule markers),
    /// comment and who made it; IsDeleted for a deleted booking, InCorrApp while an open correction
    /// application names it.
    /// </summary>
    public class BookingView
    {
        public int Id { get; set; }
        public DateTime BookingTime { get; set; }
        public string Time { get; set; }
        public int Type { get; set; }
        public string Info { get; set; }
        public string Comment { get; set; }
        public string Creator { get; set; }
        public bool IsDeleted { get; set; }
        public bool InCorrApp { get; set; }
    }
}
