namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// When the leave entitlement is granted (ltblSCHEDULE_LEAVE.eFirstAt): year, at the beginning
    /// of each year.
    /// </summary>
    public enum eFirstAt
    {
        year = (int)EntityEntry.FirstAt.AV,
    }
}
