namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The working profile a correction application asks for on its day.
    /// </summary>
    public partial class ltblCORRAPP_WORKING_PROFILE
    {
        public int Id { get; set; }
        public int refCorrApp { get; set; }
        public int refWorkingProfile { get; set; }

        public virtual tblWORKING_PROFILE tblWORKING_PROFILE { get; set; }
    }
}
