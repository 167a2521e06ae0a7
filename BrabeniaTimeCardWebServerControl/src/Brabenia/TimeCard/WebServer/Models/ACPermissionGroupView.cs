namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A permission group: its permissions (ids, and their names as Members), and whether a
    /// profile uses it.
    /// </summary>
    public class ACPermissionGroupView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Members { get; set; }
        public int?[] PermissionIDs { get; set; }
        public bool isUsed { get; set; }
    }
}
