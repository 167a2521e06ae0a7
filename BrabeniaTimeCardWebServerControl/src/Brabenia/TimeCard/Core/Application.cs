/*
 * Base of a database client. The constructor runs the abstract hooks in order: configuration, then
 * connection, then logging. Static state shared by every instance in the process makes sure only
 * the first construction sets up the log manager.
 */
using System;

namespace Brabenia.TimeCard.Core
{
    /// <summary>
    /// The base of a client of the database: reads the settings, builds the connection and sets
    /// up logging, which happens once per process.
    /// </summary>
    [Serializable]
    public abstract class Application
    {
        /// <summary>
        /// Guards logInitialised, so two instances built at once cannot both set up logging.
        /// </summary>
        private static readonly object logSync = new object();
        private static bool logInitialised;

        public string Name { get; }

        public ApplicationProperties Config;

        public string ConnectionString { get; }

        /// <summary>
        /// Not serialized, so a deserialized instance has no logger until one is assigned.
        /// </summary>
        [NonSerialized]
        protected NLog.Logger log;

        protected Application(string name)
        {
            Name = name;
            InitConfig();
            ConnectionString = InitConnection();
            lock (logSync)
            {
                if (!logInitialised)
                {
                    // The first instance sets up logging, with defaults "~/App_Data/Logs" and
                    // "Info" when unset.
                    log = InitLogManager(DbMgr.ContextTIMECARD.MapPath(Config.Get(Settings.LogDir) ?? "~/App_Data/Logs"), Config.Get(Settings.LogLevel) ?? "Info");
                    logInitialised = true;
                }
                else
                {
                    // Later instances reuse that setup, with a logger named after the concrete
                    // type.
                    log = NLog.LogManager.GetLogger(GetType().Name);
                }
            }
        }

        public abstract ApplicationProperties InitConfig();

        public abstract string InitConnection();

        public abstract NLog.Logger InitLogManager(string logDir, string logLevel);
    }
}
