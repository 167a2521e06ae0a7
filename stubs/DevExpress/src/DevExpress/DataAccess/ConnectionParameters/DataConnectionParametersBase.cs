// Stand-in for DevExpress.DataAccess.ConnectionParameters.DataConnectionParametersBase (DevExpress
// DataAccess): the base of the parameters a report data source connects with.
namespace DevExpress.DataAccess.ConnectionParameters
{
    public abstract class DataConnectionParametersBase
    {
    }
}
