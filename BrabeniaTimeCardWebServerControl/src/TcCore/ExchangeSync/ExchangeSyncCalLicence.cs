using System;

namespace TcCore.ExchangeSync
{
    /// <summary>
    /// A client access licence of the Exchange synchronisation: the company, the users and the days
    /// it holds.
    /// </summary>
    public class ExchangeSyncCalLicence
    {
        public string Company { get; set; }
        public int Users { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
    }
}
