namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The unit of a leave entitlement (ltblSCHEDULE_LEAVE.eType).
    /// </summary>
    public enum LeaveType
    {
        Hours = 1,
        Days = 2,
        Day = Days,
    }
}
