namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// An entrance group: its entrances (ids, and their names as Members), and whether a profile
    /// uses it.
    /// </summary>
    public class ACAccessGroupView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Members { get; set; }
        public int?[] AccessIDs { get; set; }
        public bool isUsed { get; set; }
    }
}
