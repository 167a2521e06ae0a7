namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// What the notification settings page offers to choose: the groups an event can be restricted to
    /// and the persons with an e-mail address.
    /// </summary>
    public class NotificationModel
    {
        public GroupDepartmentView[] Groups { get; set; }
        public PersonView[] Persons { get; set; }
    }
}
