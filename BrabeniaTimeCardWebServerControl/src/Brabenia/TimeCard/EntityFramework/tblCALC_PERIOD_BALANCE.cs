using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A surcharge or discount a calculation template's period gives a person on a day (seconds;
    /// below zero a discount), with the account period it belongs to.
    /// </summary>
    public partial class tblCALC_PERIOD_BALANCE
    {
        public int Id { get; set; }
        public int refCalculation { get; set; }
        public int refPerson { get; set; }
        public int refCalcAccPeriod { get; set; }
        public DateTime BalanceDate { get; set; }
        public float Value { get; set; }

        public virtual tblCALC_ACC_PERIOD tblCALC_ACC_PERIOD { get; set; }
    }
}
