namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// What a correction application asks to change (tblCORRAPP.eCorrType): the day's bookings,
    /// its break rule, its evaluation span or its working profile.
    /// </summary>
    public enum CorrAppType
    {
        Bookings = 1,
        BreakRule = 2,
        Evaluation = 3,
        AZProfile = 4,
    }
}
