using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A task the system runs by itself every IntervalMinutes from StartTime: a mail, a report, a
    /// system task or a task for persons (the tables that refer to it say which).
    /// UserAlterAllowed is off for the tasks features rely on.
    /// </summary>
    public partial class tblSCHEDULED_TASK
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Active { get; set; }
        public bool UserAlterAllowed { get; set; }
        public DateTime StartTime { get; set; }
        public int IntervalMinutes { get; set; }
        public DateTime? LastExecution { get; set; }
    }
}
