namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The time a calculation template takes (tblCALCULATION.eTargetType): paid working time, flexitime
    /// credit, presence, or filled by hand.
    /// </summary>
    public enum CalculationTargetType
    {
        PaidWorkingTime = 1,
        CreditHours = 2,
        PresenceTime = 3,
        Manual = 4,
        // The flexitime target type: target and working time of each day count (the month overview's sums).
        Day = CreditHours,
    }
}
