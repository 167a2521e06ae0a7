namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// What was done with a correction application (tblCORRAPP_HISTORY.eActionType).
    /// </summary>
    public enum CorrAppActionType
    {
        Create = 1,
        Approve = 2,
        Reject = 3,
    }
}
