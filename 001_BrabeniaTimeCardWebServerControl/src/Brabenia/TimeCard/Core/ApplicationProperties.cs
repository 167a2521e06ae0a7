using System.Configuration;

namespace Brabenia.TimeCard.Core
{
    /// <summary>
    /// Reads the installation's settings from the appSettings of the configuration file.
    /// </summary>
    public class ApplicationProperties
    {
        /// <summary>
        /// The setting's value, or null when it is not set. A folder given from the application's
        /// folder ("~/...") comes back as its full path.
        /// </summary>
        public string Get(Settings setting)
        {
            string value = ConfigurationManager.AppSettings[setting.ToString()];
            return value != null && value.StartsWith("~/") ? DbMgr.ContextTIMECARD.MapPath(value) : value;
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
    }
}
