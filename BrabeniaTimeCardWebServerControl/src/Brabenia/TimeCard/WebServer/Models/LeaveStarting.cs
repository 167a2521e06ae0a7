namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// When a leave entitlement is granted (ltblSCHEDULE_LEAVE.eFirstAt, numbers of
    /// EntityEntry.FirstAt): from the entry date, from the recording begin, at the beginning of each
    /// year, or of each month.
    /// </summary>
    public enum LeaveStarting
    {
        StartDate = EntityEntry.FirstAt.ENTRY_DAY,
        RecordingStart = EntityEntry.FirstAt.START_RECORDING,
        BeginningOfYear = EntityEntry.FirstAt.AV,
        BeginningOfMonth = 4,
    }
}
