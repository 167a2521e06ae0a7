namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A day an absence does not fit into: the absence booked there already (confAbsApp) and what the
    /// day holds (confAbsence).
    /// </summary>
    public partial class checkAbsenceIsValid_Result
    {
        public int? confAbsApp { get; set; }
        public string confAbsence { get; set; }
    }
}
