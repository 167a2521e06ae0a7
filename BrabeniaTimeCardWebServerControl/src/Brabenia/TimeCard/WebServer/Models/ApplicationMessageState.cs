namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The states of an alarm (tblAPPLICATIONMESSAGE.eState).
    /// </summary>
    public enum ApplicationMessageState
    {
        statNew = 0,
        statRead = 1,
        statDone = 2,
    }
}
