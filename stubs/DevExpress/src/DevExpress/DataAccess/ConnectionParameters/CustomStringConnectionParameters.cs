// Stand-in for DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters
// (DevExpress DataAccess): keeps a connection string; AppConfigHelper returns it.
namespace DevExpress.DataAccess.ConnectionParameters
{
    public class CustomStringConnectionParameters : DataConnectionParametersBase
    {
        public CustomStringConnectionParameters(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }
    }
}
