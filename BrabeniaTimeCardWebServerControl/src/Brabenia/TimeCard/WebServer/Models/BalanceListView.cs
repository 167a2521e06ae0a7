/*
 * Holds one row of the month overview grid, a day or a week or month sum, with every value, times
 * included, held as text ready to show.
 */
namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A row of the month overview: a day, or the sum of a week or the month (IsSummary).
    /// </summary>
    public class BalanceListView
    {
        public int Id { get; set; }
        public bool IsSummary { get; set; }
        public string Date { get; set; }
        public string FullDate { get; set; }
        /// <summary>
        /// The come and go times each appear in three text forms: as booked, as rounded and as
        /// evaluated.
        /// </summary>
        public string COBooking { get; set; }
        public string CORounded { get; set; }
        public string COEvaluated { get; set; }
        public string GOBooking { get; set; }
        public string GORounded { get; set; }
        public string GOEvaluated { get; set; }
        public string Absence { get; set; }
        public string TRProfile { get; set; }
        public string Break { get; set; }
        public string TargetTime { get; set; }
        public string Present { get; set; }
        public string FlexitimeDay { get; set; }
        public string TimeAdd { get; set; }
        public string FlexitimeAdd { get; set; }
        public string FlexitimeMonth { get; set; }
        public string FlexitimeTotal { get; set; }
    }
}
