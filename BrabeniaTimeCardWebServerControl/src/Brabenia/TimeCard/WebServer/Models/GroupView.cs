namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A node of the department or group tree.
    /// </summary>
    public class GroupView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int ParentId { get; set; }
        public bool Expanded { get; set; }
        public bool Selected { get; set; }
        public bool IsActive { get; set; }
        public bool disabled { get; set; }

        // The current members, as the access profile page lists them.
        public string Members { get; set; }
    }
}
