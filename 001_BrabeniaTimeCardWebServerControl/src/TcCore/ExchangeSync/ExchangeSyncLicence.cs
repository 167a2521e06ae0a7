using System;
using System.Linq;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.DbMgr;
using TcCore.DbConnectionString;

namespace TcCore.ExchangeSync
{
    /// <summary>
    /// The licences of the Exchange synchronisation.
    /// </summary>
    public static class ExchangeSyncLicence
    {
        public const string LicenceTypeCal = "ExchangeSyncCal";

        /// <summary>
        /// True when a client access licence of the Exchange synchronisation is in force today.
        /// </summary>
        public static bool HasValidCalLicence()
        {
            DateTime today = DateTime.Today;
            using (var ctx = new ContextTIMECARD(ConnectionStringFactory.CreateConnection(new ApplicationProperties()), false))
            {
                return ctx.viewAllLicences.Any(t => t.NameType == LicenceTypeCal && t.LicenseExpirationDate >= today);
            }
        }
    }
}
