namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The kind of a card (tblACCESS_KEY.eType).
    /// </summary>
    public enum KeyType
    {
        access = 1,
    }
}
