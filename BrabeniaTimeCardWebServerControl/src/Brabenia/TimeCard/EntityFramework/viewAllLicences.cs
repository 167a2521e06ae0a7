using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A licence held by this installation: one the licence server confirmed (an SQLite view over
    /// tblLICENSE, tblLICENSE_CONFIRMATION and tblLICENSETOKEN; see tblLICENSE_CONFIRMATION).
    /// </summary>
    public partial class viewAllLicences
    {
        public int Id { get; set; }
        public string NameType { get; set; }
        public string Key { get; set; }
        public int Count { get; set; }
        public DateTime LicenseExpirationDate { get; set; }
        public DateTime ActivationDate { get; set; }
        public DateTime? TokenExpiration { get; set; }
    }
}
