namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The message profile a person (or an application group) uses for a category of events.
    /// </summary>
    public partial class ltblPERSON_MESSAGEPROFILE
    {
        public int Id { get; set; }
        public int? refPerson { get; set; }
        public int? refGroup { get; set; }
        public int refMessageProfile { get; set; }
        public int Category { get; set; }

        public virtual tblGROUP tblGROUP { get; set; }
    }
}
