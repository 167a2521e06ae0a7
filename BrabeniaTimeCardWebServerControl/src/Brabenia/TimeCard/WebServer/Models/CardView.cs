using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A card (access key) of a person; Id -1: the person has no card.
    /// </summary>
    public class CardView
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Description { get; set; }
        public int PersonId { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public int State { get; set; }
        public bool Deleted { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }
    }
}
