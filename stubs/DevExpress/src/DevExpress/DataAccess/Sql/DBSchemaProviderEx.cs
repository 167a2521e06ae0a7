// Stand-in for DevExpress.DataAccess.Sql.DBSchemaProviderEx (DevExpress DataAccess): the schema
// reader behind the report designer's data source wizard. The designer is not part of the stand-in,
// so reading a schema throws.
using System;
using DevExpress.Xpo.DB;

namespace DevExpress.DataAccess.Sql
{
    public class DBSchemaProviderEx : IDBSchemaProviderEx
    {
        public DBTable[] GetTables(SqlDataConnection connection, params string[] tableList)
        {
            throw NoDesigner();
        }

        public DBTable[] GetViews(SqlDataConnection connection, params string[] viewList)
        {
            throw NoDesigner();
        }

        public DBStoredProcedure[] GetProcedures(SqlDataConnection connection, params string[] procedureList)
        {
            throw NoDesigner();
        }

        public void LoadColumns(SqlDataConnection connection, params DBTable[] tables)
        {
            throw NoDesigner();
        }

        private static NotSupportedException NoDesigner()
        {
            return new NotSupportedException("Database schemas cannot be read here: the DevExpress report designer is not available.");
        }
    }
}
