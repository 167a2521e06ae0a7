using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A come or go booking whose partner is missing on its day (a come with no go after it, a go
    /// with no come before it): the person, the day and the booking (refTypeObject).
    /// </summary>
    public partial class viewDAILY_INCONSISTENT
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public DateTime BalanceDate { get; set; }
        public int refTypeObject { get; set; }
        public int eType { get; set; }
        public DateTime BookingTime { get; set; }
    }
}
