namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The rights a profile holds on one function (AllowedUsers: 1 only own entries, 2 only inferiors).
    /// </summary>
    public class UserProfileFunction
    {
        public int No { get; set; }
        public float SortOrder { get; set; }
        public int LicenceType { get; set; }
        public int UseType { get; set; }
        public int ClassType { get; set; }
        public bool CanSelect { get; set; }
        public bool CanInsert { get; set; }
        public bool CanUpdate { get; set; }
        public bool CanDelete { get; set; }
        public int AllowedUsers { get; set; }
    }
}
