using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A licence of this installation: its type (NameType), key, count and validity.
    /// </summary>
    public partial class tblLICENSE
    {
        public int Id { get; set; }
        public string NameType { get; set; }
        public string Key { get; set; }
        public int Count { get; set; }
        public DateTime ActivationDate { get; set; }
        public DateTime LicenseExpirationDate { get; set; }
        public string LicenceSignature { get; set; }

        public virtual ICollection<tblLICENSETOKEN> tblLICENSETOKEN { get; set; } = new HashSet<tblLICENSETOKEN>();
    }
}
