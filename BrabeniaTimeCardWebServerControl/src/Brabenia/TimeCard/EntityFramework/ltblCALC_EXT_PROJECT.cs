using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The project (and work operation) a calculation template counts, and its target per period.
    /// </summary>
    public partial class ltblCALC_EXT_PROJECT
    {
        public int Id { get; set; }
        public int refCalculation { get; set; }
        public int refProject { get; set; }
        public int? refWorkOperation { get; set; }
        public float TargetValue { get; set; }
    }
}
