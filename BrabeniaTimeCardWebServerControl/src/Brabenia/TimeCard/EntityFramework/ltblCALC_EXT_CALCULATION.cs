using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The template a recalculation template takes its value from, and the factor (Percent: in
    /// percent).
    /// </summary>
    public partial class ltblCALC_EXT_CALCULATION
    {
        public int Id { get; set; }
        public int refCalculation { get; set; }
        public int refInputCalculation { get; set; }
        public int ePeriodValueType { get; set; }
        public bool Percent { get; set; }
        public float Factor { get; set; }
    }
}
