namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The kinds of alarms (tblAPPLICATIONMESSAGE.eType).
    /// </summary>
    public enum ApplicationMessageType
    {
        typInformation = 1,
        typWarning = 2,
        typError = 3,
    }
}
