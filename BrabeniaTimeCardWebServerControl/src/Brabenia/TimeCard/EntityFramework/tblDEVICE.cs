using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A device: a booking terminal, an access-control unit or a hub (eType: 1 Terminal 3, 2
    /// Multiterminal RFID, 3 Accessbox, 5 Select Terminal, 6 communication hub, 8 Terminal 3 Mini,
    /// 10 TerminalApp). Devices are not driven from here: the pages queue commands for them
    /// (tblDEVICE_COMMAND), and the device reports when it was last online and its version.
    /// </summary>
    public partial class tblDEVICE
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int eType { get; set; }
        public int eInterface { get; set; }
        public string Language { get; set; }
        public bool Active { get; set; }
        public bool Deleted { get; set; }
        public int MaxInterruptionTimeInSec { get; set; }
        public int PoolingTimeInSec { get; set; }
        public string Version { get; set; }
        public DateTime? LastOnlineTimeStamp { get; set; }

        public virtual ICollection<tblDEVICE_TSERVER> tblDEVICE_TSERVER { get; set; } = new HashSet<tblDEVICE_TSERVER>();
        public virtual ICollection<tblDEVICE_TCBONO> tblDEVICE_TCBONO { get; set; } = new HashSet<tblDEVICE_TCBONO>();
        public virtual ICollection<tblDEVICE_DISPLAYLINE> tblDEVICE_DISPLAYLINE { get; set; } = new HashSet<tblDEVICE_DISPLAYLINE>();
        public virtual ICollection<tblDEVICE_AC_SETTINGS> tblDEVICE_AC_SETTINGS { get; set; } = new HashSet<tblDEVICE_AC_SETTINGS>();
        public virtual ICollection<tblDEVICE_LICENSING> tblDEVICE_LICENSING { get; set; } = new HashSet<tblDEVICE_LICENSING>();
        public virtual ICollection<tblAC_ACCESS> tblAC_ACCESS { get; set; } = new HashSet<tblAC_ACCESS>();
        public virtual ICollection<tblSUBDEVICE> tblSUBDEVICE { get; set; } = new HashSet<tblSUBDEVICE>();
        public virtual ICollection<tblPROJECT> tblPROJECT { get; set; } = new HashSet<tblPROJECT>();
        public virtual ICollection<tblGROUP> tblGROUP { get; set; } = new HashSet<tblGROUP>();
    }
}
