namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The category a surcharge is counted in (tblSURCHARGE.eCalculationType).
    /// </summary>
    public enum SurchargeCalculation
    {
        Saldo = 1,
    }
}
