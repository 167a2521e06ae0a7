namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// How far a terminal is with the update of its access data: 1 waiting for the device, 2
    /// fetched, 3 not fetched in time.
    /// </summary>
    public class ACUpdateStateView
    {
        public int DeviceId { get; set; }
        public string DeviceName { get; set; }
        public int State { get; set; }
    }
}
