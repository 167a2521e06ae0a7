namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The days of an illness and the days after which a certificate is needed; ShowAUQuestion when
    /// the illness is longer.
    /// </summary>
    public class AUStateView
    {
        public int IllDays { get; set; }
        public int AULimitDays { get; set; }
        public bool ShowAUQuestion { get; set; }
    }
}
