namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// Why the access control raised an alarm (tblAC_ALARM.eReason): a door was to be opened with
    /// a PIN key that is locked or not valid, or a PIN was locked after too many wrong answers.
    /// </summary>
    public enum tblAC_ALARM_eReason
    {
        INVALIDPIN = 1,
        PINREFUSED = 2,
    }
}
