namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A day an absence does not fit into: the application whose absence is there already
    /// (confAbsApp; 0 for an absence booked without application) and what the day holds
    /// (confAbsence: the absences' names|the date).
    /// </summary>
    public partial class checkAbsenceIsValid_Result
    {
        public int? confAbsApp { get; set; }
        public string confAbsence { get; set; }
    }
}
