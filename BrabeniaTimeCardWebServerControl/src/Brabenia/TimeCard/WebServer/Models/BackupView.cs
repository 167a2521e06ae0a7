using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A backup file in the backup folder.
    /// </summary>
    public class BackupView
    {
        public string FileName { get; set; }
        public DateTime Created { get; set; }
    }
}
