namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// An entry of a selection list.
    /// </summary>
    public class SimpleListView
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
