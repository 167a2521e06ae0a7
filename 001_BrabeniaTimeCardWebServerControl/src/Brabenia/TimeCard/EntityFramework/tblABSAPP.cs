using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An absence application of a person; Finished when it was decided, Approved when granted.
    /// </summary>
    public partial class tblABSAPP
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public DateTime Begin { get; set; }
        public DateTime End { get; set; }
        public bool Finished { get; set; }
        public bool Approved { get; set; }
    }
}
