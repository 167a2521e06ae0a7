using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A person standing in for another person for a period.
    /// </summary>
    public partial class tblDEPUTY
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public int refPersonDeputy { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public bool OnlyAbsentDays { get; set; }
    }
}
