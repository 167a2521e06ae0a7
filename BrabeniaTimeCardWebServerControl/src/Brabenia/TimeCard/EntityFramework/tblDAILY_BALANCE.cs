using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The balance of a person on a day, as the calculation left it (times in seconds): the target,
    /// the time present less the breaks (ActualTime), the breaks taken off, the time the absences
    /// credit, the day's balance and the balance carried on to it (TotalBalance).
    /// </summary>
    public partial class tblDAILY_BALANCE
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public DateTime BalanceDate { get; set; }
        public int? refWorkingProfile { get; set; }
        public int TargetTime { get; set; }
        public int ActualTime { get; set; }
        public int BreakTime { get; set; }
        public int AbsenceTime { get; set; }
        public int Balance { get; set; }
        public int TotalBalance { get; set; }
        public DateTime Calculated { get; set; }
    }
}
