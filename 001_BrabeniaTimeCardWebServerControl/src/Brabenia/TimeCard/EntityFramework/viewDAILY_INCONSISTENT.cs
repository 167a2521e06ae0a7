using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The bookings of the days that are inconsistent: days of a person with an odd number of come and
    /// go bookings (an SQLite view; refTypeObject: the booking).
    /// </summary>
    public partial class viewDAILY_INCONSISTENT
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public DateTime BalanceDate { get; set; }
        public int refTypeObject { get; set; }
    }
}
