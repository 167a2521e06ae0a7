/*
 * Maps one calculation account, which links a person (refPerson) to a calculation template
 * (refCalculation) and navigates to both and to the account's balances and period values.
 */
using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A calculation account of a person, kept by a calculation template.
    /// </summary>
    public partial class tblCALC_ACCOUNT
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public int refCalculation { get; set; }
        public DateTime? CalculateDate { get; set; }

        public virtual tblPERSON tblPERSON { get; set; }
        public virtual tblCALCULATION tblCALCULATION { get; set; }
        /// <summary>
        /// Starts as an empty set, so balances can be added to a new account without a null check.
        /// </summary>
        public virtual ICollection<tblCALC_ACC_BALANCE> tblCALC_ACC_BALANCE { get; set; } = new HashSet<tblCALC_ACC_BALANCE>();
        public virtual ICollection<tblCALC_ACC_PERIOD> tblCALC_ACC_PERIOD { get; set; } = new HashSet<tblCALC_ACC_PERIOD>();
    }
}
