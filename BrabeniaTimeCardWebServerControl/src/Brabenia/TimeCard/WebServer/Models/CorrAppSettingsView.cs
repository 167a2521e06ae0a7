namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Which correction applications the installation offers (settings timecard.web.hascorrapp and
    /// timecard.corrapp.*).
    /// </summary>
    public class CorrAppSettingsView
    {
        public bool HasCorrApp { get; set; }
        public bool HasCorrAppBookings { get; set; }
        public bool HasCorrAppEval { get; set; }
        public bool HasCorrAppPause { get; set; }
        public bool HasCorrAppAZProfil { get; set; }
    }
}
