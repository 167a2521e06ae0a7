namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The leave entitlement of a year, in days (ltblSCHEDULE_LEAVE.eType).
    /// </summary>
    public enum eHolidayTimeType
    {
        currentYear = (int)LeaveType.Days,
    }
}
