using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.DbMgr
{
    /// <summary>
    /// The database context the pages work with: the time-recording database, opened for one
    /// user. In the original each kind of context signed in to the server with its own login; here
    /// all of them open the same SQLite file and the context keeps the user that SetUser checked.
    /// </summary>
    public class ContextTIMECARD : TIMECARDEntities
    {
        static ContextTIMECARD()
        {
            System.Data.Entity.Database.SetInitializer<ContextTIMECARD>(null);
        }

        /// <param name="trace">Writes the SQL the context sends to the debug log.</param>
        public ContextTIMECARD(string connectionString, bool trace)
            : base(connectionString)
        {
            if (trace)
                Database.Log = sql => NLog.LogManager.GetLogger(nameof(ContextTIMECARD)).Debug(sql);
        }

        /// <summary>
        /// The connection to the database file: the folder (the server address) and the file name
        /// (the initial database) from the settings. The file is created from the schema when it
        /// is missing. Logins and passwords have no meaning for SQLite.
        /// </summary>
        public static string CreateConnection(string server, string serverPassword, string userName, string userPassword, string initialDb)
        {
            string folder = MapPath(server);
            return CommonDBMgr.SQLiteDatabase.Open(Path.Combine(folder, initialDb), SchemaFile("TIMECARD.sql"));
        }

        /// <summary>
        /// A schema script; the build copies them to App_Data beside the program.
        /// </summary>
        public static string SchemaFile(string name)
        {
            string programFolder = Path.GetDirectoryName(new Uri(typeof(ContextTIMECARD).Assembly.CodeBase).LocalPath);
            return Path.Combine(programFolder, "App_Data", name);
        }

        /// <summary>
        /// A path of the settings: "~/" is the program's folder (for the web application, its
        /// application folder).
        /// </summary>
        public static string MapPath(string path)
        {
            if (path.StartsWith("~"))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.TrimStart('~', '/'));
            return Path.GetFullPath(path);
        }

        /// <summary>
        /// The persons whose data the user may see or change, with the right to all entries or to
        /// those of the persons the user leads (see DbHelper.GetAllowedPersons).
        /// </summary>
        public List<int> GetAllowedPersons(bool all, bool group, bool post = true)
        {
            return WebServer.Data.Models.DbHelper.GetAllowedPersons(this, group, all, post);
        }

        /// <summary>
        /// The user whose data the context shows.
        /// </summary>
        public void SetCurrentUser(string userName)
        {
            currentUserName = userName;
        }

        /// <summary>
        /// Signs the user in: checks the password (or the sign-in token), the account's lock and
        /// validity, counts failed attempts, and makes the user the context's current user.
        /// </summary>
        public void SetUser(string userName, string password, string token)
        {
            var user = tblUSER.FirstOrDefault(t => t.UserName == userName);
            if (user == null)
                throw new InvalidUserException();
            if (user.Locked || user.FailedLogins >= MaxLoginFailures())
                throw new LoginLockedException();
            if ((user.ValidFrom.HasValue && user.ValidFrom.Value > DateTime.Now) || (user.ValidTo.HasValue && user.ValidTo.Value < DateTime.Now))
                throw new LoginDateRangeException();

            if (!string.IsNullOrEmpty(token))
            {
                // Sign-in tokens are issued by Microsoft's sign-in service, which this installation
                // cannot reach to check them.
                throw new InvalidTokenException();
            }

            if (!UserPassword.Verify(password, user.PasswordHash))
            {
                uspSetLoginFailure(user.UserName, user.FailedLogins + 1);
                throw new InvalidPasswordException();
            }

            if (user.FailedLogins != 0)
            {
                user.FailedLogins = 0;
                SaveChanges();
            }
            SetCurrentUser(user.UserName);
        }
    }
}
