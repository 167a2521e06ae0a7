/*
 * Carries every editable setting of one surcharge between the edit page and the server as plain
 * strings, flags and numbers; the day and the times stay text here rather than DateTime or
 * TimeSpan values.
 */
namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A surcharge in its edit form: Day yyyy-MM-dd, times hh:mm; Id -1 for a new one.
    /// </summary>
    public class SurchargeDetailsView
    {
        public bool IsUsed { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Of SpecialDay, WeekDays and Holiday; Day goes with a single special day, the seven Is…
        /// flags with weekdays.
        /// </summary>
        public SurchargeType Type { get; set; }
        public string Day { get; set; }
        public bool IsMonday { get; set; }
        public bool IsTuesday { get; set; }
        public bool IsWednesday { get; set; }
        public bool IsThursday { get; set; }
        public bool IsFriday { get; set; }
        public bool IsSaturday { get; set; }
        public bool IsSunday { get; set; }
        public bool UsePresenceTime { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public int Percent { get; set; }
        public string Fixtime { get; set; }
        public string Threshold { get; set; }
        /// <summary>
        /// SurchargeCalculation names only Saldo (1), so any other number set here has no named
        /// member.
        /// </summary>
        public SurchargeCalculation CalculationType { get; set; }
        public bool InTo { get; set; }
        public bool OutFrom { get; set; }
        public string InOutThreshold { get; set; }
        public string PrefixSuffixTime { get; set; }
        public int Prio { get; set; }
        public FreeFieldEntryView[] FreeFields { get; set; }
    }
}
