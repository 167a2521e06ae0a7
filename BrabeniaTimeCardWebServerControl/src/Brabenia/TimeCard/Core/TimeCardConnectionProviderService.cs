using DevExpress.DataAccess.Wizard.Services;

namespace Brabenia.TimeCard.Core
{
    /// <summary>
    /// The service a report run through the report API is given to open its data connections.
    /// The report renderer that would ask it is not available here (DevExpress is a stand-in), so
    /// it offers no connection of its own.
    /// </summary>
    public class TimeCardConnectionProviderService : IConnectionProviderService
    {
    }
}
