using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A rights profile with its rights; Changes: the function numbers the page changed (all when empty).
    /// </summary>
    public class UserProfileDetailsView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public UserProfileFunction[] Functions { get; set; }
        public bool IsUsed { get; set; }
        public bool IsOwnProfile { get; set; }
        public List<string> Changes { get; set; }
    }
}
