namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A device type offered when a device is added (ID: tblDEVICE.eType), with its picture.
    /// </summary>
    public class TerminalItem
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string ImageSrc { get; set; }
        public bool disabled { get; set; }
    }
}
