namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A message profile and whom it tells.
    /// </summary>
    public class MessageProfileView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool SendToMe { get; set; }
        public bool SendToPersonalSupervisor { get; set; }
        public bool SendToDepartment { get; set; }
        public bool SendToDepartmentLeader { get; set; }
        public bool SendToGroup { get; set; }
        public bool SendToGroupLeader { get; set; }
    }
}
