namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// How a working or shift work profile sets the target time (eTargetType): by day or by month.
    /// </summary>
    public enum WorkingTargetType
    {
        Day = 1,
        BaseTargetWorkingTimeInDay = Day,
        Month = 2,
    }
}
