namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The answer to a sick note: the result, and the bookings and absences already on its days.
    /// </summary>
    public class SubmitSickNoteResult
    {
        public ErrorResultView Result { get; set; }
        public SubmitSickNoteView[] Remark { get; set; }
    }
}
