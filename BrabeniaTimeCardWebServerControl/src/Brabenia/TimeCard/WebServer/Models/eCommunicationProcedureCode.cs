namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Codes of ErrorResultView the day profile actions answer with (as ErrorCode).
    /// </summary>
    public enum eCommunicationProcedureCode
    {
        OwnBookingRightsCommonDataMissing = ErrorCode.NotAllowedForChangeOwnBookings,
    }
}
