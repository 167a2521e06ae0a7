namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The two calculation templates every installation has (tblCALCULATION.Id).
    /// </summary>
    public enum Calculation
    {
        Template1 = 1,
        Template2 = 2,
    }
}
