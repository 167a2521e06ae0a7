namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An absence a person may use, and how: by application, as the reason of a come or go, booked
    /// by hand.
    /// </summary>
    public partial class fctGetAllowedAbsences_Result
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int eType { get; set; }
        public int OrderNo { get; set; }
        public bool? AllowedAbsApp { get; set; }
        public bool? AllowedAbsBooking { get; set; }
        public bool? AllowedAbsManual { get; set; }
    }
}
