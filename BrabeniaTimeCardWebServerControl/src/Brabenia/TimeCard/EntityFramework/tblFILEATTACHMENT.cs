using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A file attached to persons: its name, kind, description and who uploaded it; the file lies in
    /// the attachment folder of the settings.
    /// </summary>
    public partial class tblFILEATTACHMENT
    {
        public int Id { get; set; }
        public string Filename { get; set; }
        public string Description { get; set; }
        public int eDocumentType { get; set; }
        public int eMimeType { get; set; }
        public DateTime CreateDate { get; set; }
        public string UploadingUser { get; set; }
        public int FileSize { get; set; }

        public virtual ICollection<tblPERSON> tblPERSON { get; set; } = new HashSet<tblPERSON>();
    }
}
