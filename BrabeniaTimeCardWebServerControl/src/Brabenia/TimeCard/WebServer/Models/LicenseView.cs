using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A licence in the licence list (Active: 0 in force, 1 not yet, 2 no longer), or the licence
    /// to activate, with the seats of each kind in total and free.
    /// </summary>
    public class LicenseView
    {
        public int Id { get; set; }
        public string LicKey { get; set; }
        public string TypeName { get; set; }
        public int Count { get; set; }
        public string CountString { get; set; }
        public DateTime ActivationDate { get; set; }
        public DateTime LicenseExpirationDate { get; set; }
        public DateTime? TokenExpirationDate { get; set; }
        public int Active { get; set; }
        public int SumLicTimerecording { get; set; }
        public int SumLicAc { get; set; }
        public int SumLicTA { get; set; }
        public int SumLiceAU { get; set; }
        public int SumWageLic { get; set; }
        public int SumLicExchSyncCal { get; set; }
        public int SumLicExchSyncAuto { get; set; }
        public int FreeLicTimerecording { get; set; }
        public int FreeLicAc { get; set; }
        public int FreeLicTA { get; set; }
        public int FreeLiceAU { get; set; }
        public int FreeWageLic { get; set; }
        public int FreeLicExchSyncCal { get; set; }
        public int FreeLicExchSyncAuto { get; set; }
    }
}
