using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// How far the recalculation of all balances is: persons done (Count) of Total, since when.
    /// </summary>
    public class CalculateBalanceProgessView
    {
        public bool IsRunning { get; set; }
        public int Count { get; set; }
        public int Total { get; set; }
        public DateTime StartTime { get; set; }
    }
}
