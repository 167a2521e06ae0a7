namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A break rule in a list.
    /// </summary>
    public class BreaktimeView
    {
        public int Id { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
    }
}
