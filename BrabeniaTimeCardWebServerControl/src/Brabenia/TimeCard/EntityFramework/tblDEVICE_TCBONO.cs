namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// How an older device or a hub is reached: its address, port and kind of communication
    /// (eCommuType 2 TCP, 4 hub).
    /// </summary>
    public partial class tblDEVICE_TCBONO
    {
        public int Id { get; set; }
        public int refDevice { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public int eCommuType { get; set; }

        public virtual tblDEVICE tblDEVICE { get; set; }
    }
}
