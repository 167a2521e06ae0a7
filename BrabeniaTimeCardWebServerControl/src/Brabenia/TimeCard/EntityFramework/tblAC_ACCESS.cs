using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An entrance: its device, how long the door opener signals (seconds), whether the door
    /// stands open in its open times (OfficeMode), and its open and alarm times (tblAC_PERMISSION,
    /// told apart by eTimeIntervalType).
    /// </summary>
    public partial class tblAC_ACCESS
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int? refDevice { get; set; }
        public int OpenSignalInSec { get; set; }
        public bool OfficeMode { get; set; }

        public virtual tblDEVICE tblDEVICE { get; set; }
        public virtual ICollection<tblAC_PERMISSION> tblAC_PERMISSION { get; set; } = new HashSet<tblAC_PERMISSION>();
        public virtual ICollection<tblAC_ACCESSGROUP> tblAC_ACCESSGROUP { get; set; } = new HashSet<tblAC_ACCESSGROUP>();
        public virtual ICollection<tblAC_BOOKING> tblAC_BOOKING { get; set; } = new HashSet<tblAC_BOOKING>();
    }
}
