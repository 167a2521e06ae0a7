using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A licence held by this installation (an SQLite view over tblLICENCE).
    /// </summary>
    public partial class viewAllLicences
    {
        public int Id { get; set; }
        public string NameType { get; set; }
        public string Key { get; set; }
        public int Count { get; set; }
        public DateTime LicenseExpirationDate { get; set; }
    }
}
