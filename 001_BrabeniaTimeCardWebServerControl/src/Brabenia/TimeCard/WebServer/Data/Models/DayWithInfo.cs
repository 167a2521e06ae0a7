using System;

namespace Brabenia.TimeCard.WebServer.Data.Models
{
    /// <summary>
    /// A day of a calendar with the colour of what it holds; IsRequested when it is only asked for.
    /// </summary>
    public class DayWithInfo
    {
        public DateTime BookingTime { get; set; }
        public int RGB { get; set; }
        public bool IsRequested { get; set; }
    }
}
