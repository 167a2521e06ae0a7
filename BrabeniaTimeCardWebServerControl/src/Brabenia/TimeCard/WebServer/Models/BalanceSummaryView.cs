namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A line of the month summary: a heading (IsHeaderRow) or a text with its value.
    /// </summary>
    public class BalanceSummaryView
    {
        public bool IsHeaderRow { get; set; }
        public string Text { get; set; }
        public string Value { get; set; }
    }
}
