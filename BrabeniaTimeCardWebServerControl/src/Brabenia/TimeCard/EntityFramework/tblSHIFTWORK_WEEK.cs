using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A week of a shift work profile (WeekNo from 0) and the working profile of each day (none: null).
    /// </summary>
    public partial class tblSHIFTWORK_WEEK
    {
        public int Id { get; set; }
        public int refShiftworkProfile { get; set; }
        public int WeekNo { get; set; }
        public int? Sunday { get; set; }
        public int? Monday { get; set; }
        public int? Tuesday { get; set; }
        public int? Wednesday { get; set; }
        public int? Thursday { get; set; }
        public int? Friday { get; set; }
        public int? Saturday { get; set; }
    }
}
