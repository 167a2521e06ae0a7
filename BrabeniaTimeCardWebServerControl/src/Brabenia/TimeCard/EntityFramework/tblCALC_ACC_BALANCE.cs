using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A balance of a calculation account on a day (Value in seconds, or days for day accounts);
    /// ManualChange: carried over by hand.
    /// </summary>
    public partial class tblCALC_ACC_BALANCE
    {
        public int Id { get; set; }
        public int refCalcAccount { get; set; }
        public DateTime BalanceDate { get; set; }
        public float Value { get; set; }
        public string Reason { get; set; }
        public bool AddToTotal { get; set; }
        public bool ManualChange { get; set; }
        public DateTime? Created { get; set; }
        public int? refCreator { get; set; }

        public virtual tblCALC_ACCOUNT tblCALC_ACCOUNT { get; set; }
    }
}
