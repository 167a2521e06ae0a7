namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The kind of value a free field holds (tblFREE_FIELD.eDataType).
    /// </summary>
    public enum FreeFieldDataType
    {
        String250Single = 1,
        Lookup = 2,
    }
}
