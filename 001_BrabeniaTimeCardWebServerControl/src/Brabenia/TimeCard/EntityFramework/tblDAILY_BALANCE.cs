using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The balance of a person on a day, as the calculation left it.
    /// </summary>
    public partial class tblDAILY_BALANCE
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public DateTime BalanceDate { get; set; }
        public int? refWorkingProfile { get; set; }
    }
}
