namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An absence booking an absence application made; Temporary until it is approved.
    /// </summary>
    public partial class tblABSAPP_BOOKING
    {
        public int Id { get; set; }
        public int refAbsenceBooking { get; set; }
        public int refAbsApp { get; set; }
        public int? refAbsAppDetail { get; set; }
        public bool Temporary { get; set; }
    }
}
