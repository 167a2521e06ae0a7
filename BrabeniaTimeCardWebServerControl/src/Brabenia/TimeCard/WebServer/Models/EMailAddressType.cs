namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The kind of an e-mail address of a person (tblEMAIL.eMailAddressType).
    /// </summary>
    public enum EMailAddressType
    {
        ePrivate = 1,
    }
}
