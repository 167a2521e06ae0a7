using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The licence server's confirmation of a licence. Only the licence server's answer to an
    /// activation or a token renewal writes it (Core.Licence); a licence row without it (imported,
    /// or written otherwise) is no licence of the installation: viewAllLicences and
    /// viewValidLicenses show only confirmed licences. It goes with its licence.
    /// </summary>
    public partial class tblLICENSE_CONFIRMATION
    {
        public int Id { get; set; }
        public int refLicense { get; set; }
        public DateTime Confirmed { get; set; }
    }
}
