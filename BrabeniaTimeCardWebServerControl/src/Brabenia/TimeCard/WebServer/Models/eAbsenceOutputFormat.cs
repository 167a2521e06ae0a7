namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// How a calculation template counts an absence (ltblCALC_EXT_ABSENCE.eOutputFormat): in hours,
    /// or in days entered by hand (numbers of AbsenceOutputTime).
    /// </summary>
    public enum eAbsenceOutputFormat
    {
        Hours = AbsenceOutputTime.Hours,
        Manualy = AbsenceOutputTime.Days,
    }
}
