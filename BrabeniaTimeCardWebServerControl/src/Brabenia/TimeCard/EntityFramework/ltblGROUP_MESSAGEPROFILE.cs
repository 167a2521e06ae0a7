namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The message profile a department or group uses for a category of events.
    /// </summary>
    public partial class ltblGROUP_MESSAGEPROFILE
    {
        public int Id { get; set; }
        public int refGroup { get; set; }
        public int refMessageProfile { get; set; }
        public int Category { get; set; }
    }
}
