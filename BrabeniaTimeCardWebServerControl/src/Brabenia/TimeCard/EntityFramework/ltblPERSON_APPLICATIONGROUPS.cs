namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The application group a person belongs to.
    /// </summary>
    public partial class ltblPERSON_APPLICATIONGROUPS
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public int refGroup { get; set; }

        public virtual tblGROUP tblGROUP { get; set; }
    }
}
