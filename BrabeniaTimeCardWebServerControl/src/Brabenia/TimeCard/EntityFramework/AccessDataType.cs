namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// What a time of the access control is (tblAC_PERMISSION.eTimeIntervalType): an access
    /// permission or open time of an entrance, or an alarm time.
    /// </summary>
    public enum AccessDataType
    {
        OpenTime = 0,
        AlarmTime = 1,
    }
}
