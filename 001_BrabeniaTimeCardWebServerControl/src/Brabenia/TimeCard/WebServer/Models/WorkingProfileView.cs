namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A working profile in a list; Type tells daily from monthly targets.
    /// </summary>
    public class WorkingProfileView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public string Type { get; set; }
    }
}
