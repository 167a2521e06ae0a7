using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// What a Terminal 3 generation device reported of itself, and when it restarts (hh:mm:ss).
    /// </summary>
    public class Gen3Device
    {
        public Gen3Device()
        {
        }

        public Gen3Device(tblDEVICE_TSERVER server)
        {
            SerialNumber = server.SerialNumber;
            Ip = server.Ip;
            Initialized = server.Initialized;
            RestartTime = server.Restart.ToString("hh\\:mm\\:ss");
        }

        public string SerialNumber { get; set; }
        public string Ip { get; set; }
        public bool Initialized { get; set; }
        public string RestartTime { get; set; }
    }
}
