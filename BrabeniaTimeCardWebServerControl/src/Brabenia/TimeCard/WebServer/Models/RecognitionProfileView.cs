namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A recognition profile in a list.
    /// </summary>
    public class RecognitionProfileView
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
