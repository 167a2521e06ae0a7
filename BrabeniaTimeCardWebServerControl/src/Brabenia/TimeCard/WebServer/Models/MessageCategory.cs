namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The categories of messages (eMessageCategory).
    /// </summary>
    public enum MessageCategory
    {
        TasksAndApprovals = 1,
    }
}
