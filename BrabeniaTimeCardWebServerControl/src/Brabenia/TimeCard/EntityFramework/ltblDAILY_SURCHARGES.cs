using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A surcharge the calculation granted on a day, and the holiday it was granted for.
    /// </summary>
    public partial class ltblDAILY_SURCHARGES
    {
        public int Id { get; set; }
        public int refSurcharge { get; set; }
        public int? refHoliday { get; set; }
    }
}
