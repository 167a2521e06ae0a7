namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A range of a recognition profile (hh:mm) and its working profile (-1: the standard profile).
    /// </summary>
    public class RecognitionProfileRangeView
    {
        public int Id { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public int ProfileId { get; set; }
        public string ProfileName { get; set; }
    }
}
