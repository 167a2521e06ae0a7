namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The kind of a calendar address of a group (tblCALENDAR_ADDRESS.eCalendarAddressType).
    /// </summary>
    public enum ECalendarAddressType
    {
        ExchSync = 3,
    }
}
