using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A correction application as the decision page shows it: the person and day, what is asked
    /// for (bookings, evaluation span, working profile), the working profile the day has, and its
    /// history.
    /// </summary>
    public class CorrAppDetailsView
    {
        public int Id { get; set; }
        public int CorrType { get; set; }
        public string Comment { get; set; }
        public DateTime BalanceDate { get; set; }
        public DateTime CreateTime { get; set; }
        public int PersonId { get; set; }
        public string Name { get; set; }
        public int CurrentWorkingProfileId { get; set; }
        public int WorkingProfileId { get; set; }
        public string WorkingProfileName { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public CorrAppBookingView[] CorrAppBookings { get; set; }
        public CorrAppHistoryView[] CorrAppHistory { get; set; }
    }
}
