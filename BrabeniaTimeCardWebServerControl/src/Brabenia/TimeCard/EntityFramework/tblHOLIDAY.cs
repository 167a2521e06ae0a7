using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A holiday of a holiday profile on a date: Fix when it falls on the same date each year, Percent
    /// of a day off, eType 3 half a day, 5 a working day.
    /// </summary>
    public partial class tblHOLIDAY
    {
        public int Id { get; set; }
        public int refHolidayProfile { get; set; }
        public string Name { get; set; }
        public bool Fix { get; set; }
        public bool Confirmed { get; set; }
        public DateTime CalendarDate { get; set; }
        public byte Percent { get; set; }
        public int eDenominationType { get; set; }
        public byte eType { get; set; }
        public virtual tblHOLIDAY_PROFILE tblHOLIDAY_PROFILE { get; set; }
        public virtual ICollection<ltblDAILY_SURCHARGES> ltblDAILY_SURCHARGES { get; set; } = new HashSet<ltblDAILY_SURCHARGES>();
    }
}
