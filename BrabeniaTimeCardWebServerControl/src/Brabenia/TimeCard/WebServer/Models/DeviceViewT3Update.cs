namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A Terminal 3 that an update may be sent to: its name with serial number, address and
    /// version.
    /// </summary>
    public class DeviceViewT3Update
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string IpAddress { get; set; }
        public string Version { get; set; }
    }
}
