using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A confirmed licence whose token is in force (an SQLite view over tblLICENSE,
    /// tblLICENSETOKEN and tblLICENSE_CONFIRMATION).
    /// </summary>
    public partial class viewValidLicenses
    {
        public int Id { get; set; }
        public string NameType { get; set; }
        public string Key { get; set; }
        public int Count { get; set; }
        public DateTime ActivationDate { get; set; }
        public DateTime LicenseExpirationDate { get; set; }
        public DateTime? TokenExpiration { get; set; }
    }
}
