namespace Brabenia.TimeCard.AbsenceApplication
{
    /// <summary>
    /// How much of each day an absence application asks for (tblABSAPP_DETAILS.eTimeType): the
    /// whole day, half of it, a duration, or a share (Factor) of it.
    /// </summary>
    public enum TimeType
    {
        FULL = 1,
        HALF = 2,
        MANUAL = 3,
        FACTOR = 4,
    }
}
