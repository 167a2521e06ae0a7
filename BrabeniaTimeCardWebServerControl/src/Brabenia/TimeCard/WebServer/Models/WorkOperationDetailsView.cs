namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A work operation in its edit form: the departments and groups it is restricted to, where it may
    /// be booked; Id -1 for a new one.
    /// </summary>
    public class WorkOperationDetailsView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Number { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public bool IsUsed { get; set; }
        public int[] RestrictedDepartments { get; set; }
        public int[] RestrictedGroups { get; set; }
        public bool BrowserAllowed { get; set; }
        public bool TerminalAllowed { get; set; }
        public bool AppAllowed { get; set; }
        public FreeFieldEntryView[] FreeFields { get; set; }
    }
}
