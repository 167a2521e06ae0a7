using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A Terminal 3 generation device, which registers itself with the terminal server: its serial
    /// number and address, whether it is set up (Initialized), its PIN, the time of day it restarts
    /// and its log level.
    /// </summary>
    public partial class tblDEVICE_TSERVER
    {
        public int Id { get; set; }
        public int refDevice { get; set; }
        public string SerialNumber { get; set; }
        public string Ip { get; set; }
        public bool Initialized { get; set; }
        public string PIN { get; set; }
        [Column("Restart")]
        public string RestartText { get; set; }
        [NotMapped]
        public TimeSpan Restart { get => TimeColumn.Read(RestartText); set => RestartText = TimeColumn.Write(value); }
        public bool IsLogLevelDetailed { get; set; }

        public virtual tblDEVICE tblDEVICE { get; set; }
    }
}
