namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The registration page: the persons that can be chosen as contact person.
    /// </summary>
    public class RegistrationDataUIView
    {
        public SimpleRegDataListView[] Persons { get; set; }
    }
}
