namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// Entries that mark a day (tblBOOKING.eType, see BookingType).
    /// </summary>
    public enum DayEntryType
    {
        HolidayBanned = 32,
    }
}
