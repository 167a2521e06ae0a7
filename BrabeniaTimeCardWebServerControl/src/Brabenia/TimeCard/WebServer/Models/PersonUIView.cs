/*
 * Collects the choice lists of the persons page in one object, most as SimpleListView arrays. Only
 * working profiles also come in full as WorkingProfileView, and free fields come as
 * FreeFieldEntryView.
 */
namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The lists the persons page offers to choose from.
    /// </summary>
    public class PersonUIView
    {
        public SimpleListView[] TRecGroups { get; set; }
        public SimpleListView[] Regions { get; set; }
        public SimpleListView[] UserProfiles { get; set; }
        public SimpleListView[] WorkingProfiles { get; set; }
        /// <summary>
        /// Starts lowercase and holds full profile views, beside WorkingProfiles, which holds only
        /// list entries.
        /// </summary>
        public WorkingProfileView[] trWorkingProfiles { get; set; }
        public SimpleListView[] HolidayProfiles { get; set; }
        public FreeFieldEntryView[] FreeFields { get; set; }
        public SimpleListView[] ApplicationGroups { get; set; }
        public SimpleListView[] SupervisorGroups { get; set; }
        public SimpleListView[] SupervisorDepartments { get; set; }
        public SimpleListView[] SupervisorPersons { get; set; }
        public SimpleListView[] MessageProfiles { get; set; }
        public SimpleListView[] DomainUsers { get; set; }
        public SimpleListView[] EntraUsers { get; set; }
    }
}
