namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A break rule in its edit form; times are hh:mm, Duration minutes; Id -1 for a new one.
    /// </summary>
    public class BreaktimeDetailsView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public BreakTime Type { get; set; }
        public string FirstTime { get; set; }
        public string SecondTime { get; set; }
        public int Duration { get; set; }
        public bool WithBreathingTime { get; set; }
        public bool CreateAtBegin { get; set; }
        public bool IsUsed { get; set; }
        public bool IsActive { get; set; }
        public bool CompletePresent { get; set; }
    }
}
