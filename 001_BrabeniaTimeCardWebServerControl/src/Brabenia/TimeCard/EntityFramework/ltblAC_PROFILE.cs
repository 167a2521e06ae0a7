namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An access-control profile given to a group.
    /// </summary>
    public partial class ltblAC_PROFILE
    {
        public int Id { get; set; }
        public int? refGroup { get; set; }

        public virtual tblGROUP tblGROUP { get; set; }
    }
}
