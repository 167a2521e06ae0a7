namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A work operation in a list.
    /// </summary>
    public class WorkOperationView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Number { get; set; }
        public bool IsActive { get; set; }
    }
}
