// Stand-in for DevExpress.DataAccess.Web.IDataSourceWizardConnectionStringsProvider (DevExpress
// DataAccess): the connections the report designer's data source wizard offers.
using System.Collections.Generic;
using DevExpress.DataAccess.ConnectionParameters;

namespace DevExpress.DataAccess.Web
{
    public interface IDataSourceWizardConnectionStringsProvider
    {
        Dictionary<string, string> GetConnectionDescriptions();

        DataConnectionParametersBase GetDataConnectionParameters(string name);
    }
}
