namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The person a card read at the card reader belongs to, and the card's state; Error when the
    /// card belongs to no one.
    /// </summary>
    public class CardReaderPersonInformationView
    {
        public string FullName { get; set; }
        public string PersonalNumber { get; set; }
        public string CardState { get; set; }
        public string Error { get; set; }
    }
}
