using System;
using System.Data.SQLite;
using System.IO;

namespace CommonDBMgr
{
    /// <summary>
    /// Backups of the program's SQLite databases: a copy of each database file (name_date.bak) in
    /// the backup folder that the backup settings name (tblSETTINGS under the key viewSettingsKeyname
    /// .KeyDbSave), else in the folder Backup beside the time-recording database.
    /// </summary>
    public static class DatabaseBackup
    {
        public static void BackupTCandAUDatabases(string tcConnection, string eauConnection)
        {
            string folder;
            using (var connection = new SQLiteConnection(tcConnection))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT s.StringValue FROM tblSETTINGS s JOIN viewSettingsKeyname k ON s.Key = k.KeyDbSave";
                    folder = command.ExecuteScalar() as string;
                }
                folder = string.IsNullOrEmpty(folder)
                    ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(connection.FileName)), "Backup")
                    : folder.Replace("<ProgramData>", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                Directory.CreateDirectory(folder);
                Backup(connection, folder);
            }
            using (var connection = new SQLiteConnection(eauConnection))
            {
                connection.Open();
                Backup(connection, folder);
            }
        }

        /// <summary>
        /// Writes a consistent copy of the open database into the folder.
        /// </summary>
        private static void Backup(SQLiteConnection connection, string folder)
        {
            string file = Path.Combine(folder, Path.GetFileNameWithoutExtension(connection.FileName) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak");
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "VACUUM INTO @file";
                command.Parameters.AddWithValue("@file", file);
                command.ExecuteNonQuery();
            }
        }
    }
}
