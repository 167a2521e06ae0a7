using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A message profile: who is told of an event of the applications (SystemDefaultProfile: the
    /// profile the system uses by default for create 1, approve 2, reject 3, next supervisor 4,
    /// inconsistent days 5; 0 for others).
    /// </summary>
    public partial class tblMESSAGEPROFILE
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int SystemDefaultProfile { get; set; }
        public bool SendToPerson { get; set; }
        public bool SendToSupervisor { get; set; }
        public bool SendToGroup { get; set; }
        public bool SendToGroupLeader { get; set; }
        public bool SendToDepartment { get; set; }
        public bool SendToDepartmentLeader { get; set; }

        public virtual ICollection<ltblGROUP_MESSAGEPROFILE> ltblGROUP_MESSAGEPROFILE { get; set; } = new HashSet<ltblGROUP_MESSAGEPROFILE>();
        public virtual ICollection<ltblPERSON_MESSAGEPROFILE> ltblPERSON_MESSAGEPROFILE { get; set; } = new HashSet<ltblPERSON_MESSAGEPROFILE>();
    }
}
