// Stand-in for DevExpress.DataAccess.Sql.IDBSchemaProviderEx (DevExpress DataAccess): what the
// report designer's data source wizard asks a database's schema of.
using DevExpress.Xpo.DB;

namespace DevExpress.DataAccess.Sql
{
    public interface IDBSchemaProviderEx
    {
        DBTable[] GetTables(SqlDataConnection connection, params string[] tableList);

        DBTable[] GetViews(SqlDataConnection connection, params string[] viewList);

        DBStoredProcedure[] GetProcedures(SqlDataConnection connection, params string[] procedureList);

        void LoadColumns(SqlDataConnection connection, params DBTable[] tables);
    }
}
