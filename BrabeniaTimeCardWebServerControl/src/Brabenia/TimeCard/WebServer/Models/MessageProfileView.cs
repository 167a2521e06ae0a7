/*
 * Describes a message profile by its category and six independent receiver flags; any mix of them
 * may be true, including none.
 */
namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A message profile: whom its messages go to.
    /// </summary>
    public class MessageProfileView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Its type is MessageCategory, whose only listed member is TasksAndApprovals (1).
        /// </summary>
        public MessageCategory MessageCategory { get; set; }
        public bool SendToMe { get; set; }
        public bool SendToPersonalSupervisor { get; set; }
        public bool SendToGroup { get; set; }
        public bool SendToGroupLeader { get; set; }
        public bool SendToDepartment { get; set; }
        public bool SendToDepartmentLeader { get; set; }
    }
}
