// Stand-in for DevExpress.DataAccess.Wizard.Services.IConnectionProviderService (DevExpress
// DataAccess): the service type a report is given to open its data connections. The project only
// names the type; no member of it is called.
namespace DevExpress.DataAccess.Wizard.Services
{
    public interface IConnectionProviderService
    {
    }
}
