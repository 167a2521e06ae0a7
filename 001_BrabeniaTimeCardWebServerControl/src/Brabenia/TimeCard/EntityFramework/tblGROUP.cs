namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A group of persons; departments are groups with Department set.
    /// </summary>
    public partial class tblGROUP
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Department { get; set; }
        public int Level { get; set; }
        public bool Active { get; set; }
        public bool Deleted { get; set; }
        public bool Generated { get; set; }
    }
}
