using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// How an older device or a hub is reached.
    /// </summary>
    public class BonoBox
    {
        public BonoBox()
        {
        }

        public BonoBox(tblDEVICE_TCBONO box)
        {
            Ip = box.Ip;
            Port = box.Port;
            CommuType = box.eCommuType;
        }

        public string Ip { get; set; }
        public int Port { get; set; }
        public int CommuType { get; set; }
    }
}
