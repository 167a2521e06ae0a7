namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// An access profile as its form sends it: the persons, entrances and permissions chosen one
    /// by one, and the groups of each chosen.
    /// </summary>
    public class ACProfileView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int[] Persons { get; set; }
        public int[] PersonGroups { get; set; }
        public int[] Accesses { get; set; }
        public int[] AccessGroups { get; set; }
        public int[] Permissions { get; set; }
        public int[] PermissionGroups { get; set; }
    }
}
