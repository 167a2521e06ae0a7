using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A card (access key) of a person: its number, kind, state and validity.
    /// </summary>
    public partial class tblACCESS_KEY
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public string AccessKey { get; set; }
        public string Name { get; set; }
        public int eType { get; set; }
        public int State { get; set; }
        public bool Deleted { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }

        public virtual tblPERSON tblPERSON { get; set; }
        public virtual ICollection<ltblACCESS_PIN> ltblACCESS_PIN { get; set; } = new HashSet<ltblACCESS_PIN>();
    }
}
