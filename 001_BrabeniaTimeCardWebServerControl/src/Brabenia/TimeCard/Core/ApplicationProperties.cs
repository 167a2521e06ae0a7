using System.Configuration;

namespace Brabenia.TimeCard.Core
{
    /// <summary>
    /// Reads the installation's settings from the appSettings of the configuration file.
    /// </summary>
    public class ApplicationProperties
    {
        /// <summary>
        /// The setting's value, or null when it is not set.
        /// </summary>
        public string Get(Settings setting)
        {
            return ConfigurationManager.AppSettings[setting.ToString()];
        }

        /// <summary>
        /// The secret's value, or the default when it is not set.
        /// </summary>
        public string Get(SecretSettings setting, string defaultValue)
        {
            return ConfigurationManager.AppSettings[setting.ToString()] ?? defaultValue;
        }
    }
}
