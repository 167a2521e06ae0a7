namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The kind of document of an attachment (tblFILEATTACHMENT.eDocumentType) as the illness page
    /// names it: the image of a sick certificate.
    /// </summary>
    public enum DocumentType
    {
        AUImage = AttachmentType.Sickcertificate,
    }
}
