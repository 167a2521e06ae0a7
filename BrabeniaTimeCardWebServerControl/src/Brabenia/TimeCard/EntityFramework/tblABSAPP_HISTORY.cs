using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// What a person (refPerson) did with an absence application or one of its details, when, and
    /// the comment given (eActionType, see AbsAppActionType).
    /// </summary>
    public partial class tblABSAPP_HISTORY
    {
        public int Id { get; set; }
        public int refAbsApp { get; set; }
        public int? refAbsAppDetail { get; set; }
        public int refPerson { get; set; }
        public DateTime ActionTime { get; set; }
        public int eActionType { get; set; }
        public string Description { get; set; }

        public virtual tblPERSON tblPERSON { get; set; }
    }
}
