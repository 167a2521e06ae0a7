using System;

namespace TcUICore.Helpers
{
    /// <summary>
    /// A marked day of a calendar: the day, its colour (RGB as a number), its text and key, and
    /// whether it is only requested.
    /// </summary>
    public class DayWithInfo
    {
        public DateTime? BookingTime { get; set; }
        public int? RGB { get; set; }
        public string Name { get; set; }
        public string Key { get; set; }
        public bool IsRequested { get; set; }
    }
}
