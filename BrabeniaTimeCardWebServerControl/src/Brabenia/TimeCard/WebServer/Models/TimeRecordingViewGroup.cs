namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The time-recording profile of a group; IsUsed: persons have it as their default group profile.
    /// </summary>
    public class TimeRecordingViewGroup : TimeRecordingView
    {
        public bool IsUsed { get; set; }
    }
}
