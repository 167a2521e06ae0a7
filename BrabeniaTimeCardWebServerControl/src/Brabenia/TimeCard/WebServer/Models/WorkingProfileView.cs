namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A working profile in a list; Type tells daily from monthly targets;
    /// IsCurrentProfile marks the one a person has on the day asked.
    /// </summary>
    public class WorkingProfileView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public string Type { get; set; }
        public bool IsCurrentProfile { get; set; }
    }
}
