using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The token the licence server issued for a licence, and until when it holds.
    /// </summary>
    public partial class tblLICENSETOKEN
    {
        public int Id { get; set; }
        public int refLicense { get; set; }
        public Guid Token { get; set; }
        public DateTime TokenExpiration { get; set; }
        public string TokenSignature { get; set; }

        public virtual tblLICENSE tblLICENSE { get; set; }
    }
}
