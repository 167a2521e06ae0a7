// Stand-in for DevExpress.DataAccess.Sql.SqlDataConnection (DevExpress DataAccess): a named
// connection of a report data source.
namespace DevExpress.DataAccess.Sql
{
    public class SqlDataConnection
    {
        public string Name { get; set; }
    }
}
