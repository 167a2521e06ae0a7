namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// Who may run a report: a person or the members of a group (one of the two per row).
    /// </summary>
    public partial class ltblREPORTPERMISSION
    {
        public int Id { get; set; }
        public int refReport { get; set; }
        public int? refPerson { get; set; }
        public int? refGroup { get; set; }
    }
}
