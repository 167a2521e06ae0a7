namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// What a calculation template counts (tblCALCULATION.eType).
    /// </summary>
    public enum CalculationType
    {
        CalculationWorktime = 1,
        CalculationAbsence = 2,
        CalculationProject = 3,
        CalculationSurcharge = 4,
        CalculationExt = 5,
        // The working time account the month summary reads its period balances from.
        YearOrPeriod = CalculationWorktime,
    }
}
