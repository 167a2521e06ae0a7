/*
 * Lists result codes where the aliases InOrder and OK share 0 with Success, so they compare equal
 * to it.
 */
namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Codes of ErrorResultView.
    /// </summary>
    public enum ErrorCode
    {
        Success = 0,
        InOrder = Success,
        OK = Success,
        LastClosedDateNotFound = 12,
        NonEditableBookingDate = 13,
        NoEmployeeLicenseWorkflow = 14,
        NotAllowedForChangeOwnBookings = 26,
    }
}
