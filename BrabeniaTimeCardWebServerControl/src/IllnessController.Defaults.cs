namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// The part of the illness page that other pages read.
    /// </summary>
    public partial class IllnessController : TcDbController
    {
        /// <summary>
        /// Used when neither the global eAU setting nor the per-person setting supplies a required
        /// period; GetConfig also reports it as the default.
        /// </summary>
        private static int defaultRequiredPeriodAU = 3;

        public static int DefaultRequiredPeriodAU
        {
            get { return defaultRequiredPeriodAU; }
        }
    }
}
