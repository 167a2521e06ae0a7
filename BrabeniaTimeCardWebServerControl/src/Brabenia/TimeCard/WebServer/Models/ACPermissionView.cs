namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// An access permission or alarm time (TimeIntervalType, see AccessDataType) as the form shows
    /// and sends it: dates yyyy-MM-dd, times hh:mm ("24:00" the end of the day), the weekdays one
    /// by one, and in lists the weekdays as text.
    /// </summary>
    public class ACPermissionView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Allowed { get; set; }
        public int Iteration { get; set; }
        public int WeekDayMask { get; set; }
        public string WeekDaysString { get; set; }
        public string BeginDate { get; set; }
        public string EndDate { get; set; }
        public bool IsMonday { get; set; }
        public bool IsTuesday { get; set; }
        public bool IsWednesday { get; set; }
        public bool IsThursday { get; set; }
        public bool IsFriday { get; set; }
        public bool IsSaturday { get; set; }
        public bool IsSunday { get; set; }
        public string FromTime { get; set; }
        public string ToTime { get; set; }
        public int? HolidayProfile { get; set; }
        public int TimeIntervalType { get; set; }
    }
}
