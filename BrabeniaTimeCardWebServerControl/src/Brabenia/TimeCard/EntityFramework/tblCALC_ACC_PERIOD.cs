using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The value of a calculation account for a period, as the calculation left it.
    /// </summary>
    public partial class tblCALC_ACC_PERIOD
    {
        public int Id { get; set; }
        public int refCalcAccount { get; set; }
        public DateTime PeriodBegin { get; set; }
        public float Value { get; set; }
        public DateTime RangeMin { get; set; }
        public DateTime RangeMax { get; set; }
        public DateTime CalcDate { get; set; }
        public float StartValue { get; set; }
        public virtual tblCALC_ACCOUNT tblCALC_ACCOUNT { get; set; }
    }
}
