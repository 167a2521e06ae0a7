namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The period of a calculation template (tblCALCULATION.ePeriodType).
    /// </summary>
    public enum PeriodType
    {
        PeriodDay = 1,
        PeriodWeek = 2,
        PeriodMonth = 3,
        PeriodQuarter = 4,
        PeriodHalfYear = 5,
        PeriodYear = 6,
        Month = PeriodMonth,
    }
}
