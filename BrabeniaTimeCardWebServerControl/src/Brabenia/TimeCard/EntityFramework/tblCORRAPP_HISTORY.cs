using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// What a person (refPerson) did with a correction application, when, and the comment given
    /// (eActionType, see CorrAppActionType).
    /// </summary>
    public partial class tblCORRAPP_HISTORY
    {
        public int Id { get; set; }
        public int refCorrApp { get; set; }
        public int refPerson { get; set; }
        public DateTime ActionTime { get; set; }
        public int eActionType { get; set; }
        public string Description { get; set; }

        public virtual tblCORRAPP tblCORRAPP { get; set; }
    }
}
