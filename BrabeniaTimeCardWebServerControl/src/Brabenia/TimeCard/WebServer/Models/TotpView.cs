namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The second factor of a person: a new secret to enrol (QRCode: its provisioning URI), whether one is set and required.
    /// </summary>
    public class TotpView
    {
        public string Name { get; set; }
        public bool Required { get; set; }
        public bool CodeExists { get; set; }
        public string QRCode { get; set; }
    }
}
