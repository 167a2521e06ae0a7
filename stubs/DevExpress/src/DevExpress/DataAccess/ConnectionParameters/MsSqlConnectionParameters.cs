// Stand-in for DevExpress.DataAccess.ConnectionParameters.MsSqlConnectionParameters (DevExpress
// DataAccess): keeps the SQL Server connection settings it is given.
namespace DevExpress.DataAccess.ConnectionParameters
{
    /// <summary>
    /// Settings are fixed at construction here; DevExpress also lets them be set later.
    /// </summary>
    public class MsSqlConnectionParameters : DataConnectionParametersBase
    {
        public MsSqlConnectionParameters(string serverName, string databaseName, string userName, string password, MsSqlAuthorizationType authorizationType)
        {
            ServerName = serverName;
            DatabaseName = databaseName;
            UserName = userName;
            Password = password;
            AuthorizationType = authorizationType;
        }

        public string ServerName { get; }

        public string DatabaseName { get; }

        public string UserName { get; }

        public string Password { get; }

        public MsSqlAuthorizationType AuthorizationType { get; }
    }
}
