using System;
using System.Collections.Generic;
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
        /// The client access licences the synchronisation keeps itself, beside the installation's
        /// licences: none here (see ImportAndGetTotalExchCalLicenses).
        /// </summary>
        public static List<ExchangeSyncCalLicence> LicencesCal => new List<ExchangeSyncCalLicence>();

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
    

        /// <summary>
        /// The seats of the client access licences of the Exchange synchronisation in force today.
        /// The synchronisation keeps no licences of its own here, so there is nothing to take over
        /// into the database first.
        /// </summary>
        public static int ImportAndGetTotalExchCalLicenses(ContextTIMECARD ctx)
        {
            DateTime today = DateTime.Today;
            return ctx.viewAllLicences.Where(t => t.NameType == LicenceTypeCal && t.LicenseExpirationDate >= today).Select(t => (int?)t.Count).Sum() ?? 0;
        }
    }
}
