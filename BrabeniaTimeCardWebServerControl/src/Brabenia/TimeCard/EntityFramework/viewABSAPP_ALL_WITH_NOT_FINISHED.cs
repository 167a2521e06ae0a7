using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The absence applications that are not decided yet (an SQLite view).
    /// </summary>
    public partial class viewABSAPP_ALL_WITH_NOT_FINISHED
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public DateTime Begin { get; set; }
        public DateTime End { get; set; }
    }
}
