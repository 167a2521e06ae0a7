using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A person's daily balance (tblDAILY_BALANCE) as the month overview reads it (seconds): the
    /// target time, the working time (present less breaks, with the absences' credit), whether the
    /// day's bookings pair (Inconsistent 1: they do not), and the day's first come and last go.
    /// </summary>
    public partial class viewDAILY_BALANCE
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public DateTime BalanceDate { get; set; }
        public int? refWorkingProfile { get; set; }
        public int? TargetTimeInSec { get; set; }
        public int? WorkingTimeInSec { get; set; }
        public int? BreakTimeInSec { get; set; }
        public int? BalanceInSec { get; set; }
        public int Inconsistent { get; set; }
        public DateTime? FirstCO { get; set; }
        public DateTime? LastGO { get; set; }
    }
}
