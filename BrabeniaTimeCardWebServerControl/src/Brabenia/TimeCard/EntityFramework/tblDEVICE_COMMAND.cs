using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A command queued for a device, which fetches it: from ExecuteTime until the time of day
    /// Validation, the command's number (e.g. 0 update access data of a Terminal 3, 1 open the
    /// door, 2 switch an output, 5 send the log files, 9 reset or update access data, 11 update
    /// the software), two numbers and further bytes.
    /// </summary>
    public partial class tblDEVICE_COMMAND
    {
        public int Id { get; set; }
        public int refDevice { get; set; }
        public DateTime ExecuteTime { get; set; }
        [Column("Validation")]
        public string ValidationText { get; set; }
        [NotMapped]
        public TimeSpan? Validation { get => TimeColumn.ReadNullable(ValidationText); set => ValidationText = TimeColumn.Write(value); }
        public int Command { get; set; }
        public int? Param_1 { get; set; }
        public int? Param_2 { get; set; }
        public byte[] Arguments { get; set; }

        public virtual tblDEVICE tblDEVICE { get; set; }
    }
}
