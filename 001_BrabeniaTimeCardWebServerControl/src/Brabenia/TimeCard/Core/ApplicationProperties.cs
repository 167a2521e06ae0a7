using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.Core
{
    /// <summary>
    /// Reads the installation's settings from the appSettings of the configuration file.
    /// </summary>
    public class ApplicationProperties
    {
        /// <summary>
        /// The settings of the installation the database keeps (tblSETTINGS, by the setting's name):
        /// the folder of the person and booking pictures.
        /// </summary>
        private static readonly HashSet<Settings> storedSettings = new HashSet<Settings> { Settings.BookingDoc };

        /// <summary>
        /// The setting's value, or null when it is not set.
        /// </summary>
        public string Get(Settings setting)
        {
            string value = ConfigurationManager.AppSettings[setting.ToString()];
            if (value != null || !storedSettings.Contains(setting))
                return value;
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
    }
}
