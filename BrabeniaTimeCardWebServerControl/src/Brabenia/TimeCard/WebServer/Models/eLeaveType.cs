namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The unit of a leave entitlement (ltblSCHEDULE_LEAVE.eType): hours are stored in seconds.
    /// </summary>
    public enum eLeaveType
    {
        Hours = (int)LeaveType.Hours,
        Days = (int)LeaveType.Days,
    }
}
