using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A subsystem a project may be booked in (eSubSystem, see AccessSubsystem).
    /// </summary>
    public partial class lltblPROJECT_SUBSYSTEMS
    {
        public int Id { get; set; }
        public int refProject { get; set; }
        public int eSubSystem { get; set; }
    }
}
