using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The carry of a calculation template into another one, at the end of its period.
    /// </summary>
    public partial class tblCALCULATION_OUT
    {
        public int Id { get; set; }
        public int refCalculation { get; set; }
        public int refOutputCalculation { get; set; }
        public int ePeriodValueType { get; set; }
        public byte BalanceDateAdd { get; set; }
        public bool BalanceAddToTotal { get; set; }
        public bool NegativValue { get; set; }
    }
}
