using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The month balance of a person: the rows of the days and weeks, and the summary beside them.
    /// </summary>
    public class BalanceView
    {
        public List<BalanceListView> DailyList { get; set; }
        public List<BalanceSummaryView> SummaryList { get; set; }
    }
}
