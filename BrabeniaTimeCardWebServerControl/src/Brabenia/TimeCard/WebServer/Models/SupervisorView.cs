namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A supervisor who decides a person's applications, at the level Queue.
    /// </summary>
    public class SupervisorView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Queue { get; set; }
    }
}
