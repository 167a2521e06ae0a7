using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A subsystem a work operation may be booked in (eSubSystem, see AccessSubsystem).
    /// </summary>
    public partial class lltblWORKOPERATION_SUBSYSTEMS
    {
        public int Id { get; set; }
        public int refWorkoperation { get; set; }
        public int eSubSystem { get; set; }
    }
}
