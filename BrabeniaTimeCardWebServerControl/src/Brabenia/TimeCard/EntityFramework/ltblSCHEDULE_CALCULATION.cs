namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A calculation template of a schedule list.
    /// </summary>
    public partial class ltblSCHEDULE_CALCULATION
    {
        public int Id { get; set; }
        public int refScheduleMultiple { get; set; }
        public int refCalculation { get; set; }
        public bool Show { get; set; }

        public virtual tblCALCULATION tblCALCULATION { get; set; }
    }
}
