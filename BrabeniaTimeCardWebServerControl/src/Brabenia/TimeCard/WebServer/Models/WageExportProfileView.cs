using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The wage export profile page: the profiles, and the persons and groups to choose from.
    /// </summary>
    public class WageExportProfileView
    {
        public List<WageExportProfile> ProfileList { get; set; }
        public List<PersonReportView> PersonList { get; set; }
        public List<GroupView> GroupList { get; set; }
    }
}
