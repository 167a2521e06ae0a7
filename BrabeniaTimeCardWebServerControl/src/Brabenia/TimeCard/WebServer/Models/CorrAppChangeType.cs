namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// What a correction application does with a booking (ltblCORRAPP_BOOKING.eChangeType): create,
    /// update or delete it; once approved, Change and Remove keep the state the booking had.
    /// </summary>
    public enum CorrAppChangeType
    {
        Create = 1,
        Update = 2,
        Delete = 3,
        Change = 4,
        Remove = 5,
    }
}
