/*
 * Supplies the DevExpress report designer's data source wizard with connection choices and their
 * parameters, and filters the tables, views and stored procedures it shows. Connection names come
 * from the configured connection strings, a built-in "timeCardDB" entry and each entry of a JSON
 * file on disk, whose names get a "key_" prefix. GetDataConnectionParameters resolves those same
 * names back to MS SQL parameters. Schema filtering applies only to connections named
 * "timeCardDB"; all others pass through unchanged.
 */
using Duende.IdentityModel;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Native;
using DevExpress.DataAccess.Web;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.WebServer.Controllers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Brabenia.TimeCard.Core;
using System.IO;
using Newtonsoft.Json;
using DevExpress.DataAccess.Sql;

namespace Brabenia.TimeCard.WebServer.ReportDesigner
{
    public class TimeCardDataSourceWizardConnectionStringsProvider : TcDbController, IDataSourceWizardConnectionStringsProvider
    {
         

        /// <summary>
        /// Shape of one entry in the JSON file; AuthorizationTyp holds the integer value of
        /// MsSqlAuthorizationType as text.
        /// </summary>
        public  class ConnectionParam
        {
            public string DisplayName;
            public string Servername;
            public string DBName;
            public string UserName;
            public string Password;
            public string AuthorizationTyp;
        }

        /// <summary>
        /// returns all connections and populates the combobox on connection selection page
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetConnectionDescriptions()
        {

                // Keys map to themselves, so the wizard shows each configured connection string's
                // name as its caption.
                var connections = AppConfigHelper.GetConnections();
                var result = connections.Keys.ToDictionary(x => x, x => x);
                ApplicationProperties appProp = new ApplicationProperties();
                ContextTIMECARD.CreateConnection("ReportUser", appProp.Get(SecretSettings.ReportPassword), appProp.Get(Settings.SqlServer), appProp.Get(Settings.DataBaseName), appProp.Get(Settings.DataBaseInstance));

                // Remove does nothing when LocalSqlServer is absent; the following Add throws
                // ArgumentException when a key timeCardDB already exists.
                result.Remove("LocalSqlServer");
                result.Add("timeCardDB", "timeCard Datenbank");
                // Any failure reading or parsing the file is logged, and the list is returned
                // without the remaining file entries; entries added before the failure, such as
                // before a duplicate DisplayName, stay in it.
                try
                {
                    using (var sr = new StreamReader("C:\\ProgramData\\ExampleVendor\\timeCard 10\\DBConnection\\dbconnection.json"))
                    {
                        var params_json = sr.ReadToEnd();
                        var json_object = JsonConvert.DeserializeObject<List<ConnectionParam>>(params_json);
                        List<ConnectionParam> list = json_object.ToList();
                        foreach (ConnectionParam cp in list)
                        {
                            // The key_ prefix keeps file entries apart from configured connection
                            // names; e.g. DisplayName "Archiv" becomes key "key_Archiv" with
                            // caption "Archiv".
                            result.Add("key_" + cp.DisplayName, cp.DisplayName);
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Fatal("Custom SQLConnection kann nicht gelesen werden. " + e.Message);
                }
                return result;
        }

        /// <summary>
        /// takes a connection name from connection selection wizard and retrieves the connection parameters from the environment
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public DataConnectionParametersBase GetDataConnectionParameters(string name)
        {
            
            // Built from application settings with the fixed login ReportUser and SQL Server
            // authentication.
            if (name == "timeCardDB")
            {
                ApplicationProperties appProp = new ApplicationProperties();
                var server = appProp.Get(Settings.SqlServer);
                var db = appProp.Get(Settings.DataBaseName);
                var instance = appProp.Get(Settings.DataBaseInstance);
                var user = "ReportUser";
                var passwd = appProp.Get(SecretSettings.ReportPassword);
                // The first argument is composed as the SqlServer setting, a backslash and the
                // DataBaseName setting, e.g. "SRV" and "TC" give "SRV\TC"; DataBaseInstance fills
                // the database argument.
                return new MsSqlConnectionParameters(server + "\\" + db, instance, user, passwd, MsSqlAuthorizationType.SqlServer);
            }
            else
            {
                try
                {
                    // The file is read again on each call, so changes to it apply without a
                    // restart.
                    using (var sr = new StreamReader("C:\\ProgramData\\ExampleVendor\\timeCard 10\\DBConnection\\dbconnection.json"))
                    {
                        var params_json = sr.ReadToEnd();
                        var json_object = JsonConvert.DeserializeObject<List<ConnectionParam>>(params_json);
                        List<ConnectionParam> list = json_object.ToList();
                        foreach (ConnectionParam cp in list)
                        {
                            // The first entry whose prefixed DisplayName equals name wins.
                            if (name == "key_" + cp.DisplayName)
                            {
                                var selectedDb = cp.DBName;
                                var selectedUsr = cp.UserName;
                                var selectedPasswd = cp.Password;
                                var selectedServer = cp.Servername;
                                // int.Parse throws on non-numeric text; the catch below logs that,
                                // and the method falls back to the configured connection.
                                var authtype = (DevExpress.DataAccess.ConnectionParameters.MsSqlAuthorizationType)int.Parse(cp.AuthorizationTyp);
                                return new MsSqlConnectionParameters(selectedServer, selectedDb, selectedUsr, selectedPasswd, authtype);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Fatal("Custom SQLConnection kann nicht gelesen werden. " + e.Message);
                }
                // Reached when name is not in the file or the file could not be read; name is then
                // resolved against the configured connection strings.
                return AppConfigHelper.LoadConnectionParameters(name);
            }
        }
    }

    public class TimeCardDataSourceWizardDBSchemaProviderFactory : IDataSourceWizardDBSchemaProviderExFactory
    {
        public IDBSchemaProviderEx Create()
        {
            // Each call creates a new provider, and with it a new inner DBSchemaProviderEx.
            return new TimeCardDBSchemaProvider();
        }
    }

    public class TimeCardDBSchemaProvider : IDBSchemaProviderEx
    {
        private DBSchemaProviderEx provider;

        public TimeCardDBSchemaProvider()
        {
            provider = new DBSchemaProviderEx();
        }

        public DevExpress.Xpo.DB.DBTable[] GetTables(SqlDataConnection connection, params string[] tableList)
        {
            if (connection.Name == "timeCardDB")
            {
                // Find returns null when a table is absent, and Remove(null) then removes nothing,
                // so a missing table causes no error.
                var result = provider.GetTables(connection, tableList).ToList();
                result.Remove(result.Find((t) => t.Name == "tblACCESS_KEY"));
                result.Remove(result.Find((t) => t.Name == "C__RefactorLog"));
                result.Remove(result.Find((t) => t.Name == "__RefactorLog"));
                // StartsWith is case-sensitive here, so only names beginning with the exact
                // lowercase prefix are dropped.
                result.RemoveAll((t) => t.Name.StartsWith("brabenia"));
                return result.ToArray();
            }
            return provider.GetTables(connection, tableList);
        }

        public DevExpress.Xpo.DB.DBTable[] GetViews(SqlDataConnection connection, params string[] viewList)
        {
            if (connection.Name == "timeCardDB")
            {
                var result = provider.GetViews(connection, viewList).ToList();
                result.Remove(result.Find((v) => v.Name == "viewLOGINDATA"));
                return result.ToArray();
            }
            return provider.GetViews(connection, viewList);
        }

        public DevExpress.Xpo.DB.DBStoredProcedure[] GetProcedures(SqlDataConnection connection, params string[] procedureList)
        {
            if (connection.Name == "timeCardDB")
            {
                // For timeCardDB, only procedures whose names start with uspGetRD, plus
                // uspGetWeekDayBits, are offered.
                return provider.GetProcedures(connection, procedureList)
                    .Where((storedProcedure) => storedProcedure.Name.StartsWith("uspGetRD") || storedProcedure.Name == "uspGetWeekDayBits").ToArray();
            }
            return provider.GetProcedures(connection, procedureList);
            
        }

        public void LoadColumns(SqlDataConnection connection, params DevExpress.Xpo.DB.DBTable[] tables)
        {
            // Columns are loaded unfiltered for every connection.
            provider.LoadColumns(connection, tables);
        }
    }
}
