namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A device reached through another one (a lock through a hub, an IO unit through its
    /// terminal): the device, its host and its address at the host (hexadecimal).
    /// </summary>
    public partial class tblSUBDEVICE
    {
        public int Id { get; set; }
        public int? refDevice { get; set; }
        public int? refHostDevice { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }

        public virtual tblDEVICE tblDEVICE { get; set; }
    }
}
