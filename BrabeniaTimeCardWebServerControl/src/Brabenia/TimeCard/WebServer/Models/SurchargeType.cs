namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// When a surcharge applies (tblSURCHARGE.eType): on a day, on weekdays, on holidays.
    /// </summary>
    public enum SurchargeType
    {
        SpecialDay = 1,
        WeekDays = 2,
        Holiday = 3,
    }
}
