namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Which value of a period a carry or a recalculation takes (ePeriodValueType).
    /// </summary>
    public enum CalcExtPeriodValue
    {
        ValueBeforeSubtractingLimits = 1,
        ValueAfterSubtractingLimits = 2,
        DifferenceAboveUpperLimit = 3,
        ValueAfterThreshold = 4,
    }
}
