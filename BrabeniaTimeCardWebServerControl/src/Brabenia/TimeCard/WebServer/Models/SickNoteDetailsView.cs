using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A row of an illness's details: a report (Type 1; MessageState 1 first report, 2 change, 3
    /// cancellation) or a certificate's state (Type 2; State, see AuState) with its period and
    /// certificate data; IdeAU the state whose certificate can be shown. Every row also carries the
    /// illness's period, calendar days, absence and the day its first eAU request is due.
    /// </summary>
    public class SickNoteDetailsView
    {
        public int Id { get; set; }
        public int IdeAU { get; set; }
        public int Type { get; set; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public string Period { get; set; }
        public int State { get; set; }
        public bool Invalid { get; set; }
        public int MessageState { get; set; }
        public string MessageStatetext { get; set; }
        public string Description { get; set; }
        public DateTime Timestamp { get; set; }
        public string PersonName { get; set; }
        public bool FollowUp { get; set; }
        public DateTime? DiagnoseDate { get; set; }
        public bool WorkAccident { get; set; }
        public bool DArzt { get; set; }
        public bool Accident { get; set; }
        public DateTime? KHFrom { get; set; }
        public DateTime? KHTo { get; set; }
        public DateTime? StornoDate { get; set; }
        public DateTime? FirstEAURequestDate { get; set; }
        public bool SendAgainPossible { get; set; }
        public DateTime? IllnessFrom { get; set; }
        public DateTime? IllnessTo { get; set; }
        public int CalendarDays { get; set; }
        public string Absence { get; set; }
        public bool? eAUAllowed { get; set; }
        public bool eAUAvailable { get; set; }
    }
}
