namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The contact person's consents to receive important and general information.
    /// </summary>
    public class ConsentsView
    {
        public bool ConsentForImportantInfo { get; set; }
        public bool ConsentForGeneralInfo { get; set; }
        public bool HasAlreadyGivenConsent { get; set; }
    }
}
