using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An event the HR notifications report (eType: the number the code raises it with).
    /// </summary>
    public partial class tblNOTIFICATION_EVENT
    {
        public int Id { get; set; }
        public int eType { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// The number of days some events wait for (4, 5, 16, 17, 23).
        /// </summary>
        public int? IntValue { get; set; }

        /// <summary>
        /// The groups the event is restricted to: none for all persons.
        /// </summary>
        public virtual ICollection<tblGROUP> tblGROUP { get; set; } = new HashSet<tblGROUP>();
        public virtual ICollection<tblNOTIFICATION_TEXT> tblNOTIFICATION_TEXT { get; set; } = new HashSet<tblNOTIFICATION_TEXT>();
        public virtual ICollection<ltblNOTIFICATION_EMAIL> ltblNOTIFICATION_EMAIL { get; set; } = new HashSet<ltblNOTIFICATION_EMAIL>();
    }
}
