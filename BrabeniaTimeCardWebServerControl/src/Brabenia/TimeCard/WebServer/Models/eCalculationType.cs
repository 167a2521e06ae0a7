namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The kind of a calculation template (tblCALCULATION.eType, numbers of CalculationType).
    /// </summary>
    public enum eCalculationType
    {
        Flexitime = CalculationType.CalculationWorktime,
        Holiday = CalculationType.CalculationAbsence,
    }
}
