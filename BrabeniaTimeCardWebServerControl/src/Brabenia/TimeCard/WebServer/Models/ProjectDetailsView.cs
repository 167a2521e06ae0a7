using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A project in its edit form: its work operations, the departments and groups it is restricted to,
    /// where it may be booked; Id -1 for a new one.
    /// </summary>
    public class ProjectDetailsView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? Number { get; set; }
        public string Token { get; set; }
        public string Description { get; set; }
        public DateTime? Enddate { get; set; }
        public bool IsActive { get; set; }
        public int[] WorkOperations { get; set; }
        public bool IsUsed { get; set; }
        public int[] RestrictedDepartments { get; set; }
        public int[] RestrictedGroups { get; set; }
        public bool BrowserAllowed { get; set; }
        public bool TerminalAllowed { get; set; }
        public bool AppAllowed { get; set; }
        public FreeFieldEntryView[] FreeFields { get; set; }
    }
}
