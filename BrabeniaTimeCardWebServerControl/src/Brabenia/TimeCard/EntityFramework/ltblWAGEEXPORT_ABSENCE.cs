namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The absence a wage export row exports.
    /// </summary>
    public partial class ltblWAGEEXPORT_ABSENCE
    {
        public int Id { get; set; }
        public int refWageExportParameter { get; set; }
        public int refAbsence { get; set; }
    }
}
