namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A device an entrance can be given, and whether it knows open times.
    /// </summary>
    public class DeviceListView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool HasOpentime { get; set; }
    }
}
