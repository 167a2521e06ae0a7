using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A version of an absence application to be decided (eType, see AbsAppTyp: the application, a
    /// change, a modification, a cancellation): the days from Begin to End on the weekdays of
    /// WeekDayMask (bit 1 &lt;&lt; DayOfWeek), each the whole day, half of it, Factor hundredths of a
    /// percent of it or Duration seconds (eTimeType, see TimeType), on holidays and days off only when
    /// asked for; Queue is the supervisor level that decides it next. Finished when decided, Approved
    /// when granted.
    /// </summary>
    public partial class tblABSAPP_DETAILS
    {
        public int Id { get; set; }
        public int refAbsApp { get; set; }
        public int eType { get; set; }
        public DateTime Begin { get; set; }
        public DateTime End { get; set; }
        public int eTimeType { get; set; }
        public int Duration { get; set; }
        public int? Factor { get; set; }
        public bool CalcOnHolidays { get; set; }
        public bool CalcOnLeisureTime { get; set; }
        public int WeekDayMask { get; set; }
        public int Queue { get; set; }
        public bool Finished { get; set; }
        public bool Approved { get; set; }
        public DateTime Created { get; set; }

        public virtual tblABSAPP tblABSAPP { get; set; }
    }
}
