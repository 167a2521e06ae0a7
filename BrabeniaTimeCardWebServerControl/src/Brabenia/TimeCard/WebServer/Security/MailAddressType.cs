namespace Brabenia.TimeCard.WebServer.Security
{
    /// <summary>
    /// The kind of an e-mail address of a person (tblEMAIL.eMailAddressType).
    /// </summary>
    public enum MailAddressType
    {
        TimeCardOwn = 1,
        Mail = TimeCardOwn,
    }
}
