using System.Collections.Generic;
using Brabenia.TimeCard.EntityFramework;

namespace TcCore.Licence.ExportModels
{
    /// <summary>
    /// The licences and tokens of an installation as the licence page exports and imports them.
    /// </summary>
    public class LicenseExport
    {
        public List<tblLICENSE> Licence { get; set; }
        public List<tblLICENSETOKEN> Token { get; set; }
    }
}
