using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A recorded change of a surcharge: when and by whom, the column and value as shown.
    /// </summary>
    public class SurchargeHistoryView
    {
        public int Id { get; set; }
        public DateTime ActionTime { get; set; }
        public string ActionTimeUser { get; set; }
        public int eAction { get; set; }
        public string Column { get; set; }
        public string Value { get; set; }
    }
}
