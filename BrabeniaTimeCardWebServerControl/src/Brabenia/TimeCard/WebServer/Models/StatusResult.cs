namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The state an action answers with: Code 0 is success, Text the message.
    /// </summary>
    public class StatusResult
    {
        public int Code { get; set; }
        public string Text { get; set; }
    }
}
