namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A region in a list.
    /// </summary>
    public class RegionView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }
}
