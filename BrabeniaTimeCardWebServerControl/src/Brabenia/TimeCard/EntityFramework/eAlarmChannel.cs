namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// Where an alarm is reported (tblAC_ALARM.eChannel): OMNIA, on every channel the alarm
    /// settings name.
    /// </summary>
    public enum eAlarmChannel
    {
        OMNIA = 0,
    }
}
