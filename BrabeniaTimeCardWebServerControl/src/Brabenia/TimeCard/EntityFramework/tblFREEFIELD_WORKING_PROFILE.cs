namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The value of a free field for one working profile.
    /// </summary>
    public partial class tblFREEFIELD_WORKING_PROFILE
    {
        public int Id { get; set; }
        public int refFreeField { get; set; }
        public int refWorkingProfile { get; set; }
        public string Value { get; set; }
    }
}
