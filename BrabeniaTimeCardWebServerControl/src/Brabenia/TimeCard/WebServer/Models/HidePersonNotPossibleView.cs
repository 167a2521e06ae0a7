namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A role of a person that stands against hiding the person, with the page that holds it.
    /// </summary>
    public class HidePersonNotPossibleView
    {
        public string Role { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
