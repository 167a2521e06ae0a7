namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A licence code entered on the licence page and not yet activated.
    /// </summary>
    public class LicenseTempView
    {
        public string LicCode { get; set; }
    }
}
