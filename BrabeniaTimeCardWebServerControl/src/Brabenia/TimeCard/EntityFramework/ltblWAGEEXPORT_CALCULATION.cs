namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The calculation account a wage export row exports.
    /// </summary>
    public partial class ltblWAGEEXPORT_CALCULATION
    {
        public int Id { get; set; }
        public int refWageExportParameter { get; set; }
        public int refCalculation { get; set; }
    }
}
