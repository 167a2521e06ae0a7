namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A report layout of the report designer; default reports ship with the program.
    /// </summary>
    public partial class tblREPORT_XTRA_STORAGE
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ReportTemplate { get; set; }
        public bool DefaultReport { get; set; }
    }
}
