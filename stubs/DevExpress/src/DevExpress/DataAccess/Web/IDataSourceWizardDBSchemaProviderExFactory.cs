// Stand-in for DevExpress.DataAccess.Web.IDataSourceWizardDBSchemaProviderExFactory (DevExpress
// DataAccess): makes the schema provider of the report designer's data source wizard.
using DevExpress.DataAccess.Sql;

namespace DevExpress.DataAccess.Web
{
    public interface IDataSourceWizardDBSchemaProviderExFactory
    {
        IDBSchemaProviderEx Create();
    }
}
