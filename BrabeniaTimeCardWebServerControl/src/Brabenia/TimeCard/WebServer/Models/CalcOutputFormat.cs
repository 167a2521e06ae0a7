namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The unit an absence account is kept in (ltblCALC_EXT_ABSENCE.eOutputFormat).
    /// </summary>
    public enum CalcOutputFormat
    {
        Hours = 1,
        Days = 2,
    }
}
