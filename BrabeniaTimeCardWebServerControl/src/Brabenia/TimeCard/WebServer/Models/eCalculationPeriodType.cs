namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The period of a calculation template (tblCALCULATION.ePeriodType, numbers of PeriodType);
    /// the month overview shows the flexitime of templates evaluated by the day.
    /// </summary>
    public enum eCalculationPeriodType
    {
        Day = PeriodType.PeriodDay,
        Month = PeriodType.PeriodMonth,
        Year = PeriodType.PeriodYear,
    }
}
