namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The steps of a mail to a receiver (ltblMAIL_HISTORY.eMailState).
    /// </summary>
    public enum MailState
    {
        Created = 0,
        Send = 1,
        SendingFailed = 2,
    }
}
