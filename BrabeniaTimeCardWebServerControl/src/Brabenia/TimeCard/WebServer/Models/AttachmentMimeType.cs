namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The kind of file a file attachment is (tblFILEATTACHMENT.eMimeType).
    /// </summary>
    public enum AttachmentMimeType
    {
        PDF = 1,
        Image = 2,
        Office = 3,
    }
}
