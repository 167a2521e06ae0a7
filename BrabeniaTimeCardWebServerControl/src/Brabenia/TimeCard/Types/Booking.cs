namespace Brabenia.TimeCard.Types
{
    /// <summary>
    /// Bookings.
    /// </summary>
    public static class Booking
    {
        /// <summary>
        /// The kinds of booking (tblBOOKING.eType, see EntityFramework.BookingType).
        /// </summary>
        public enum eType
        {
            NoTimeRecordingBooking = EntityFramework.BookingType.NoProfileRecognition,
        }
    }
}
