namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// How a working profile sets the target time (tblWORKING_PROFILE.eTargetType).
    /// </summary>
    public enum ProfileTargetType
    {
        Daily = 1,
        Monthly = 2,
    }
}
