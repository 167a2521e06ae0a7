namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The holidays of a holiday profile that count as a day off (tblHOLIDAY.eType, numbers of
    /// Global.HolidayType): public holidays, holidays taken over, weekly days off, special
    /// conventions, bridge days. Half days (3) and working days (5) are not among them.
    /// </summary>
    public enum eHoliday
    {
        Holiday = Global.HolidayType.Public,
        Map = Global.HolidayType.BirthDay,
        Additional = Global.HolidayType.Weekly,
        Correction = Global.HolidayType.eHoliday_SpecialConvention,
        Bridge = 7,
    }
}
