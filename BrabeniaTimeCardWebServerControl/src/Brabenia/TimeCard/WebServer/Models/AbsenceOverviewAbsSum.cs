namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The sums of a row of the absence overview: days of leave, illness and other absences.
    /// </summary>
    public class AbsenceOverviewAbsSum
    {
        public int Id { get; set; }
        public int depId { get; set; }
        public int sumCol1 { get; set; }
        public int sumCol2 { get; set; }
        public int sumCol3 { get; set; }
    }
}
