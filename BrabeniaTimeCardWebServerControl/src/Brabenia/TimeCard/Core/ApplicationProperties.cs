using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.Core
{
    /// <summary>
    /// Reads the installation's settings from the appSettings of the configuration file; a value
    /// set with Add takes their place for the whole process.
    /// </summary>
    public class ApplicationProperties
    {
        private static readonly ConcurrentDictionary<Settings, string> added = new ConcurrentDictionary<Settings, string>();

        /// <summary>
        /// The settings of the installation the database keeps (tblSETTINGS, by the setting's name):
        /// the folder of the person and booking pictures, the folder of the Terminal 3 firmware.
        /// </summary>
        private static readonly HashSet<Settings> storedSettings = new HashSet<Settings> { Settings.BookingDoc, Settings.Terminal3_Update_Path };

        /// <summary>
        /// The setting's value, or null when it is not set: a value set with Add, else the
        /// configuration file's (a value beginning with "~" is a path in the program's folder and
        /// comes as a full path), else for a setting the database keeps, the database's.
        /// </summary>
        public string Get(Settings setting)
        {
            if (added.TryGetValue(setting, out string value))
                return value;
            value = ConfigurationManager.AppSettings[setting.ToString()];
            if (value != null || !storedSettings.Contains(setting))
                return value != null && value.StartsWith("~") ? DbMgr.ContextTIMECARD.MapPath(value) : value;
            string connection = ContextTIMECARD.CreateConnection(ConfigurationManager.AppSettings[Settings.TcServerAddress.ToString()], null, null, null,
                ConfigurationManager.AppSettings[Settings.TcInitialDb.ToString()]);
            using (var ctx = new TIMECARDEntities(connection))
            {
                string key = setting.ToString();
                return ctx.tblSETTINGS.Where(t => t.Key == key).Select(t => t.StringValue).FirstOrDefault();
            }
        }

        /// <summary>
        /// The secret's value, or the default when it is not set.
        /// </summary>
        public string Get(SecretSettings setting, string defaultValue)
        {
            return ConfigurationManager.AppSettings[setting.ToString()] ?? defaultValue;
        }

        /// <summary>
        /// The secret's value, or null when it is not set.
        /// </summary>
        public string Get(SecretSettings setting)
        {
            return Get(setting, null);
        }

        /// <summary>
        /// Sets the setting's value in place of the configuration file's.
        /// </summary>
        public void Add(Settings setting, string value)
        {
            added[setting] = value;
        }
    }
}
