using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// One booking in its edit form. Type: 1 come, 2 go, 3 project begin, 4 project end, 5 and 6
    /// absence application (6 approved), 7 absence over days (StartDate to EndDate), 8 go and 9
    /// come with a reason; -1 for a missing project, work operation or reason.
    /// </summary>
    public class BookingDetailsView
    {
        public int Id { get; set; }
        public int Type { get; set; }
        public DateTimeOffset BookingTime { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsMonthClosed { get; set; }
        public string Comment { get; set; }
        public int Project { get; set; }
        public int? WorkOperation { get; set; }
        public bool IsActive { get; set; }
        public string ProjectName { get; set; }
        public string WorkOperationName { get; set; }
        public int Reason { get; set; }
        public string ReasonText { get; set; }
        public string Duration { get; set; }
        public string Creator { get; set; }
        public string LocationLink { get; set; }
        public float LocationLatitude { get; set; }
        public float LocationLongitude { get; set; }
        public int LocationAccuracy { get; set; }
        public List<BookingHistoryView> History { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool HasStartTime { get; set; }
        public string StartTime { get; set; }
    }
}
