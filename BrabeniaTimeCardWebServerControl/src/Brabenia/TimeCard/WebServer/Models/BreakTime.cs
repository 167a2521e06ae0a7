namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The kinds of break rule (tblBREAKTIME.eType): a break after a working time, a fixed break, a
    /// break within an interval. The pages name them in two ways.
    /// </summary>
    public enum BreakTime
    {
        MinTotTime = 1,
        RelativeIdle = MinTotTime,
        FixedBreaktime = 2,
        FixedIdle = FixedBreaktime,
        Intervall = 3,
        WithinInterval = Intervall,
    }
}
