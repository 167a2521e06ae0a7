namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Whether a day's bookings pair (viewDAILY_BALANCE.Inconsistent): consistent, or a come
    /// without its go (or a go without its come) on the day.
    /// </summary>
    public enum eInconsistent
    {
        None = 0,
        Day = 1,
    }
}
