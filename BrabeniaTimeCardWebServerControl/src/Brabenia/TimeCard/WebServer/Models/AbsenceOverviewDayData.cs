namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A day cell of the absence overview: what the day is (BackGroundInfo, BackGroundColorCSS) and
    /// the absence on it (AbsenceCircle: its colour, AbsenceInfo: its name).
    /// </summary>
    public class AbsenceOverviewDayData
    {
        public int Id { get; set; }
        public int DepartmentId { get; set; }
        public int ColumnCount { get; set; }
        public string BackGroundInfo { get; set; }
        public string BackGroundColorCSS { get; set; }
        public string AbsenceCircle { get; set; }
        public string AbsenceInfo { get; set; }
    }
}
