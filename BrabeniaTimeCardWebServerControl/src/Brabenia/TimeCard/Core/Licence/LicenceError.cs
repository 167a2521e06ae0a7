namespace Brabenia.TimeCard.Core.Licence
{
    /// <summary>
    /// A licence code (or test licence request) the licence server did not confirm, and why.
    /// </summary>
    public class LicenceError
    {
        public string pLicenceCode { get; set; }
        public Language.ErrorCode errorCode { get; set; }
    }
}
