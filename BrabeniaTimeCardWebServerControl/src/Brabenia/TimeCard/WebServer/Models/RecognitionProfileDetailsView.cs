namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A recognition profile: the ranges of the day and the working profile each recognises; Id -1 for
    /// a new one.
    /// </summary>
    public class RecognitionProfileDetailsView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsUsed { get; set; }
        public bool UseFirstCO { get; set; }
        public RecognitionProfileRangeView[] Ranges { get; set; }
    }
}
