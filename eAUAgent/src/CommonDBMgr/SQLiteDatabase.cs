using System.Data.SQLite;
using System.IO;

namespace CommonDBMgr
{
    /// <summary>
    /// Opens SQLite database files, creating a missing one from the schema file that ships with the
    /// program.
    /// </summary>
    public static class SQLiteDatabase
    {
        private static readonly object sync = new object();

        /// <summary>
        /// The connection string for the database file; the file is created from the schema
        /// script first when it does not exist (the script may name its folder as @DataFolder).
        /// </summary>
        public static string Open(string databaseFile, string schemaFile)
        {
            lock (sync)
            {
                if (!File.Exists(databaseFile))
                {
                    string folder = Path.GetDirectoryName(Path.GetFullPath(databaseFile));
                    Directory.CreateDirectory(folder);
                    string creating = databaseFile + ".new";
                    File.Delete(creating);
                    using (var connection = new SQLiteConnection(ConnectionString(creating)))
                    {
                        connection.Open();
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = File.ReadAllText(schemaFile);
                            command.Parameters.AddWithValue("@DataFolder", folder);
                            command.ExecuteNonQuery();
                        }
                    }
                    SQLiteConnection.ClearAllPools();
                    File.Move(creating, databaseFile);
                }
            }
            return ConnectionString(databaseFile);
        }

        /// <summary>
        /// The connection string of the database file. GUIDs are kept as text, the form in which
        /// Entity Framework's SQLite provider compares them in queries.
        /// </summary>
        public static string ConnectionString(string databaseFile)
        {
            return new SQLiteConnectionStringBuilder { DataSource = databaseFile, ForeignKeys = true, BusyTimeout = 5000, BinaryGUID = false }.ConnectionString;
        }
    }
}
