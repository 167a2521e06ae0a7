namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The answer of an action to a script: Code 0 is success, Id the row concerned, Text the
    /// message.
    /// </summary>
    public class ErrorResultView
    {
        public int Code { get; set; }
        public int Id { get; set; }
        public string Text { get; set; }
    }
}
