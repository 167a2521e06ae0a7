namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The backup options: the backup folder, and whether backups older than DaysDeleteBackup
    /// days are deleted, keeping the first of each month.
    /// </summary>
    public class SettingsDatabaseView
    {
        public string BackupPath { get; set; }
        public int DaysDeleteBackup { get; set; }
        public bool Delete { get; set; }
        public bool KeepBackupFirstDay { get; set; }
    }
}
