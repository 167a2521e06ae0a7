namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The kind of file of an attachment (tblFILEATTACHMENT.eMimeType) as the illness page names it:
    /// an image, or an application's document (PDF).
    /// </summary>
    public enum MimeType
    {
        Application = AttachmentMimeType.PDF,
        Image = AttachmentMimeType.Image,
    }
}
