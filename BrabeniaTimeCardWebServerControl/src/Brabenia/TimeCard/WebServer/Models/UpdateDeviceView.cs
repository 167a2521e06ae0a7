using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The devices an update is asked for, and whether devices that can fetch it themselves do so.
    /// </summary>
    public class UpdateDeviceView
    {
        public List<int> pList { get; set; } = new List<int>();
        public bool useCloudUpdate { get; set; }
    }
}
