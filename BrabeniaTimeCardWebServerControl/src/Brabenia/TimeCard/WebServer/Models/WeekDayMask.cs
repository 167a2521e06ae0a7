using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Days of the week as bits (tblSURCHARGE.WeekDayMask, tblWORKING_DAY.WeekDayMask): bit 0
    /// Sunday to bit 6 Saturday.
    /// </summary>
    [Flags]
    public enum WeekDayMask
    {
        None = 0,
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64,
    }
}
