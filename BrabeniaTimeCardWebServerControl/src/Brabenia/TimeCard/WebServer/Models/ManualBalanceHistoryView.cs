using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A state of a manual balance, as its changes were recorded.
    /// </summary>
    public class ManualBalanceHistoryView
    {
        public int Id { get; set; }
        public int Action { get; set; }
        public DateTime ActionTime { get; set; }
        public string Name { get; set; }
        public string Account { get; set; }
        public int AccountType { get; set; }
        public DateTime BalanceDate { get; set; }
        public double Value { get; set; }
        public string Reason { get; set; }
        public bool AddToTotal { get; set; }
        public bool ManualChange { get; set; }
    }
}
