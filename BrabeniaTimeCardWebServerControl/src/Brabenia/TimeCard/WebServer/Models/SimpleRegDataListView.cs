namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A person with an e-mail address, for the registration data.
    /// </summary>
    public class SimpleRegDataListView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }
}
