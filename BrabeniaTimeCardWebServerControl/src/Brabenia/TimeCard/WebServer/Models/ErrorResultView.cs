namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The answer of an action to a script: Code 0 is success, Id the row concerned, Text the
    /// message.
    /// </summary>
    public class ErrorResultView : StatusResult
    {
        public int Id { get; set; }

        /// <summary>
        /// Codes of the month overview's answers: done, not possible (no right to the person), no
        /// column chosen.
        /// </summary>
        public enum ErrorCodeType
        {
            Ok = 0,
            NotPossible = 1,
            Min1SelectionError = 2,
        }

        /// <summary>
        /// Codes of the absence bookings.
        /// </summary>
        public enum ErrorCode
        {
            CAA_NoEmployee_ECB3E978 = 10,
            CAA_EmployeeRecordingBegin_CFCE9E15 = 13,
            CAA_AbsenceNotAllowedForEmployeeOrForManualBooking_31B1A553 = 17,
            CAA_DurationInvalid_7CE34BAF = 18,
            CAA_NoLicenseAvailable_CE7334BE = 31,
            BookingAlreadyExists_201 = 201,
        }
    }
}
