namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The unit an account of the month balance is shown in (CalculationView.OutputFormat, numbers
    /// of AbsenceOutputTime): hours, days, or minutes.
    /// </summary>
    public enum eOutputFormat
    {
        Hours = AbsenceOutputTime.Hours,
        Days = AbsenceOutputTime.Days,
        Minutes = 3,
    }
}
