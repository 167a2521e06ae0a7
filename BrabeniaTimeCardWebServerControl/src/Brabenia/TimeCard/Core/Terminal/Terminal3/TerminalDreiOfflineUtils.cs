using Brabenia.TimeCard.EntityFramework;
using Newtonsoft.Json;
using TcCore.import;

namespace Brabenia.TimeCard.Core.Terminal.Terminal3
{
    /// <summary>
    /// Takes the offline bookings of a Terminal 3 into the shadow bookings.
    /// </summary>
    public static class TerminalDreiOfflineUtils
    {
        /// <summary>
        /// Reads a line of a Terminal 3 offline file (a booking as JSON) into the shadow bookings;
        /// false when the line is no booking.
        /// </summary>
        public static bool InsertIntoShadowBookings(TIMECARDEntities ctx, string line, string terminalName, bool automatedImport = false)
        {
            TerminalDreiOfflineBooking booking;
            try
            {
                booking = JsonConvert.DeserializeObject<TerminalDreiOfflineBooking>(line);
            }
            catch (JsonException)
            {
                return false;
            }
            return booking != null && InsertIntoShadowBookings(ctx, booking, terminalName, line, automatedImport);
        }

        /// <summary>
        /// Adds the booking to the shadow bookings (see ImportBookingUtil.AddShadowBooking); false
        /// when it is no come or go booking or has no key or time.
        /// </summary>
        public static bool InsertIntoShadowBookings(TIMECARDEntities ctx, TerminalDreiOfflineBooking booking, string terminalName, string line = null, bool automatedImport = false)
        {
            return ImportBookingUtil.AddShadowBooking(ctx, terminalName, booking.AccessKey, booking.BookingTime, booking.BookingType,
                line ?? JsonConvert.SerializeObject(booking), automatedImport);
        }
    }
}
