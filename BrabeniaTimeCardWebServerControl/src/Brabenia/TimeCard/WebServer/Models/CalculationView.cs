using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The balance of one account over a span (values in seconds, or days when OutputFormat says
    /// so). Flexitime: the carry-over before the span (StartValue), the target and working time
    /// in it, the manual corrections (CarryOver) and the new value (CalcValue). Leave (IsHoliday):
    /// the rest of the year before (StartValue), the entitlement (CarryOver), the leave taken in the
    /// span (CalcRangeValue), what is available (AvailableValue), taken since, asked for, granted.
    /// </summary>
    public class CalculationView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsHoliday { get; set; }
        public int OutputFormat { get; set; }
        public string RangeText { get; set; }
        public DateTime RangeMin { get; set; }
        public DateTime RangeMax { get; set; }
        public float StartValue { get; set; }
        public float TargetValue { get; set; }
        public float TotalValue { get; set; }
        public float CarryOver { get; set; }
        public string CalcText { get; set; }
        public float CalcValue { get; set; }
        public string CalcRangeText { get; set; }
        public float CalcRangeValue { get; set; }
        public string AvailableText { get; set; }
        public float AvailableValue { get; set; }
        public float TakenValue { get; set; }
        public float RequestedValue { get; set; }
        public float ApprovedValue { get; set; }
    }
}
