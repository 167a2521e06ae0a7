using System.IO;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.DbMgr;

namespace TcCore.DbConnectionString
{
    /// <summary>
    /// Connections to the program's databases from the installation's settings.
    /// </summary>
    public static class ConnectionStringFactory
    {
        public static string CreateConnection(ApplicationProperties properties)
        {
            return ContextTIMECARD.CreateConnection(
                properties.Get(Settings.TcServerAddress),
                properties.Get(SecretSettings.Password, null),
                properties.Get(Settings.TcDatabase),
                properties.Get(Settings.TcUserName),
                properties.Get(Settings.TcInitialDb));
        }

        /// <summary>
        /// The eAU database: a file of its own beside the time-recording database, created from
        /// the eAU schema when it is missing.
        /// </summary>
        public static string CreateEAUConnection(string server, string password, bool useGroupManagedAccount, string database, string userName, string eauDatabase)
        {
            return CommonDBMgr.SQLiteDatabase.Open(Path.Combine(ContextTIMECARD.MapPath(server), eauDatabase), ContextTIMECARD.SchemaFile("eAU_schema.sql"));
        }
    }
}
