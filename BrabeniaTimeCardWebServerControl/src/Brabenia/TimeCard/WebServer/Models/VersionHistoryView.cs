using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A version the database had, and since when.
    /// </summary>
    public class VersionHistoryView
    {
        public int Id { get; set; }
        public DateTime ActionTime { get; set; }
        public string Version { get; set; }
    }
}
