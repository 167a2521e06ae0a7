using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// An illness in the sick notes list: the person, the period, the days no certificate covers
    /// yet (RangeAUMin to RangeAUMax), the state of its certificates (AUState, see AuState), the
    /// absence's colour, and GKV when the person is insured with a statutory insurer.
    /// </summary>
    public class SickNoteView
    {
        public int Id { get; set; }
        public int PersonId { get; set; }
        public string PersonName { get; set; }
        public string PersonNameSort { get; set; }
        public long? PersonalNo { get; set; }
        public string PersonalNoString { get; set; }
        public string Department { get; set; }
        public int Sex { get; set; }
        public DateTime FirstDayExtension { get; set; }
        public DateTime FirstDayNewPeriod { get; set; }
        public string Period { get; set; }
        public DateTime? RangeAUMin { get; set; }
        public DateTime? RangeAUMax { get; set; }
        public bool AUFirst { get; set; }
        public string Color { get; set; }
        public int AUState { get; set; }
        public bool GKV { get; set; }
    }
}
