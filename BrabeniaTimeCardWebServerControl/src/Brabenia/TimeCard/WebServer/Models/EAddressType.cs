namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The kind of an e-mail address of a group (tblEMAIL.eMailAddressType).
    /// </summary>
    public enum EAddressType
    {
        ExchSyncPrivate = 6,
    }
}
