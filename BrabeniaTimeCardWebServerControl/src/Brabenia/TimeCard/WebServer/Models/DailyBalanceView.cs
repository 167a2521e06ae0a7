using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The balances of a person over a span of days: one entry a calculation template of the
    /// person's calculation schedule.
    /// </summary>
    public class DailyBalanceView
    {
        public List<CalculationView> Calculations { get; set; }
    }
}
