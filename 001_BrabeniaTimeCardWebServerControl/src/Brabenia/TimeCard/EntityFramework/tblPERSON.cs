using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A person: employee, or one of the program's own persons (see CLASSIFIER).
    /// </summary>
    public partial class tblPERSON
    {
        public int Id { get; set; }
        public string Firstname { get; set; }
        public string Surname { get; set; }
        public string PersonalNo { get; set; }
        public int refRegion { get; set; }

        public virtual ICollection<tblUSER> tblUSER { get; set; } = new HashSet<tblUSER>();
    }
}
