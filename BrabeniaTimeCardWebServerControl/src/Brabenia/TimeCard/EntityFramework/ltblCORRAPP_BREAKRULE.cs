namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The break rule a correction application asks for: NoPauseRule, no automatic break that day.
    /// </summary>
    public partial class ltblCORRAPP_BREAKRULE
    {
        public int Id { get; set; }
        public int refCorrApp { get; set; }
        public bool NoPauseRule { get; set; }
    }
}
