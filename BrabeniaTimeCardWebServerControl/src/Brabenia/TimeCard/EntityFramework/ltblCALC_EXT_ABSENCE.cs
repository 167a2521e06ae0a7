namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The absence a calculation counts, and the unit of its account (eOutputFormat: 1 hours, 2 days).
    /// </summary>
    public partial class ltblCALC_EXT_ABSENCE
    {
        public int Id { get; set; }
        public int refCalculation { get; set; }
        public int refAbsence { get; set; }
        public string refCode { get; set; }
        public int eOutputFormat { get; set; }

        public virtual tblABSENCE tblABSENCE { get; set; }
        public float TargetValue { get; set; }
    }
}
