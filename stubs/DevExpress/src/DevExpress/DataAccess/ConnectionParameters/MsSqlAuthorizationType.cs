// Stand-in for DevExpress.DataAccess.ConnectionParameters.MsSqlAuthorizationType (DevExpress
// DataAccess): how a SQL Server connection signs in.
namespace DevExpress.DataAccess.ConnectionParameters
{
    public enum MsSqlAuthorizationType
    {
        Windows = 0,
        SqlServer = 1
    }
}
