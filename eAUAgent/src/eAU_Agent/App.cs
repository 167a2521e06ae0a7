using System;
using System.Collections.Specialized;
using System.IO;

namespace eAU_Agent
{
    /// <summary>
    /// The agent's settings, read at the start.
    /// </summary>
    public static class App
    {
        public static string ConnectionString { get; private set; }
        /// <summary>The folder of the eAU database, which also holds the log.</summary>
        public static string DataFolder { get; private set; }
        /// <summary>Where request files wait until they are handed to dakota.</summary>
        public static string RequestFolder { get; private set; }
        public static string BackupFolder { get; private set; }
        public static string DakotaFolder { get; private set; }
        public static string MasterDataFile { get; private set; }

        /// <summary>
        /// Takes over the settings and opens the eAU database, creating it when it is missing.
        /// </summary>
        public static void Load(NameValueCollection settings)
        {
            string databaseFile = FullPath(settings["DatabaseFile"]);
            ConnectionString = CommonDBMgr.SQLiteDatabase.Open(databaseFile, FullPath("eAU_schema.sql"));
            DataFolder = Path.GetDirectoryName(databaseFile);
            RequestFolder = Path.Combine(DataFolder, "Anfragen");
            BackupFolder = Path.Combine(DataFolder, "Sicherung");
            DakotaFolder = FullPath(settings["DakotaFolder"]);
            MasterDataFile = FullPath(settings["MasterDataFile"]);
        }

        private static string FullPath(string path)
        {
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
        }
    }
}
