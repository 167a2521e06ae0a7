/*
 * Carries the few fields a project list needs. Number is a plain int here, while
 * ProjectDetailsView.Number may be null.
 */
namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A project in a list.
    /// </summary>
    public class ProjectView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Token { get; set; }
        public int Number { get; set; }
        public bool WorkingTimeDependent { get; set; }
        public bool IsActive { get; set; }
    }
}
