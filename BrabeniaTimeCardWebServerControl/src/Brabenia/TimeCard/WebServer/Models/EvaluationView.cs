namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The span of a day whose bookings count (hh:mm): the profile's (Default…) and the day's own.
    /// </summary>
    public class EvaluationView
    {
        public string DefaultFrom { get; set; }
        public string DefaultTo { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public bool UseDefaultEvaluation { get; set; }
    }
}
