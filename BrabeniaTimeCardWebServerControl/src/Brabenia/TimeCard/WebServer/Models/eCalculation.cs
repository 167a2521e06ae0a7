namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The calculation templates every installation starts with (tblCALCULATION.Id).
    /// </summary>
    public enum eCalculation
    {
        flexiTime = 1,
        holiday = 2,
    }
}
