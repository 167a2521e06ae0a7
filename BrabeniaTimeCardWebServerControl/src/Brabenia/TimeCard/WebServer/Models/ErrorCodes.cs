namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Codes of the month end closing's answers: done, or the month asked for has not ended yet.
    /// </summary>
    public enum ErrorCodes
    {
        Ok = 0,
        MonthEndClosingCurrent = 1,
    }
}
