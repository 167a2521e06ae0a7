// Stand-in for DevExpress.DataAccess.Native.AppConfigHelper (DevExpress DataAccess): the connection
// strings of the application's configuration.
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using DevExpress.DataAccess.ConnectionParameters;

namespace DevExpress.DataAccess.Native
{
    public static class AppConfigHelper
    {
        /// <summary>
        /// Connection string by name.
        /// </summary>
        public static Dictionary<string, string> GetConnections()
        {
            return ConfigurationManager.ConnectionStrings.Cast<ConnectionStringSettings>().ToDictionary(c => c.Name, c => c.ConnectionString);
        }

        /// <summary>
        /// Null when the configuration has no connection of that name.
        /// </summary>
        public static DataConnectionParametersBase LoadConnectionParameters(string name)
        {
            var settings = ConfigurationManager.ConnectionStrings[name];
            return settings == null ? null : new CustomStringConnectionParameters(settings.ConnectionString);
        }
    }
}
