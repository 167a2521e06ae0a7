namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The states the access-control service reports in the access log (tblAC_BOOKING.eReason)
    /// beyond those the log page names itself; a state without a name is shown by its number.
    /// </summary>
    public enum IAccessControlManagerState
    {
    }
}
