namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The absences booked on the day of a daily balance: the absence (its kind and name) and how
    /// much of the day it takes, as a share of the day and in seconds of the day's target time;
    /// AutoBreakInSec the automatic break within it.
    /// </summary>
    public partial class viewDAILY_ABSENCES
    {
        public int Id { get; set; }
        public int refDailyBalance { get; set; }
        public int refAbsence { get; set; }
        public int eType { get; set; }
        public string Name { get; set; }
        public float DurationInDays { get; set; }
        public float DurationInSec { get; set; }
        public float AutoBreakInSec { get; set; }
    }
}
