using System.Collections.Concurrent;
using System.Configuration;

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
        /// The setting's value, or null when it is not set. A value beginning with "~" is a path
        /// in the program's folder and comes as a full path.
        /// </summary>
        public string Get(Settings setting)
        {
            if (added.TryGetValue(setting, out string value))
                return value;
            value = ConfigurationManager.AppSettings[setting.ToString()];
            return value != null && value.StartsWith("~") ? DbMgr.ContextTIMECARD.MapPath(value) : value;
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
