namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A rights profile in the list.
    /// </summary>
    public class UserProfileView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
