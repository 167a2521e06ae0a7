namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Codes of ErrorResultView.
    /// </summary>
    public enum ErrorCode
    {
        Success = 0,
    }
}
