/*
 * Holds one raised notification as a flat row for the manager's list: who it concerns, when it was
 * raised, the balance date it refers to, and its text.
 */
using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A raised notification in the manager's list (Confirmed: 1 or 0).
    /// </summary>
    public class NotificationGeneratedView
    {
        public int Id { get; set; }
        public DateTime EventTime { get; set; }
        public DateTime BalanceDate { get; set; }
        /// <summary>
        /// Stored as an int, while NotificationDetailsView.Confirmed is a bool, so moving a value
        /// between them needs an explicit mapping.
        /// </summary>
        public int Confirmed { get; set; }
        public int PersonId { get; set; }
        public string PersonName { get; set; }
        public string PersonNameSort { get; set; }
        public string Department { get; set; }
        public string Text { get; set; }
    }
}
