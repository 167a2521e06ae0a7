using System;
using System.Globalization;
using Brabenia.TimeCard.EntityFramework;
using TcCore.import;

namespace TcCore.terminal
{
    /// <summary>
    /// Takes the offline bookings of the older terminals into the shadow bookings.
    /// </summary>
    public static class TerminalLegacyOfflineUtils
    {
        private static readonly string[] timeFormats = { "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm" };

        /// <summary>
        /// Reads a line of the offline file of a Select Terminal or Multiterminal, "key;dd.MM.yyyy;
        /// HH:mm[:ss];kind" (kind 1 come, 2 go), into the shadow bookings (see
        /// ImportBookingUtil.AddShadowBooking); false when the line is no booking.
        /// </summary>
        public static bool InsertIntoShadowBookingsSelect(TIMECARDEntities ctx, string line, string terminalName, bool automatedImport = false)
        {
            string[] fields = (line ?? string.Empty).Trim().Split(';');
            if (fields.Length != 4
                || !DateTime.TryParseExact(fields[1].Trim() + " " + fields[2].Trim(), timeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time)
                || !int.TryParse(fields[3].Trim(), out int kind))
                return false;
            return ImportBookingUtil.AddShadowBooking(ctx, terminalName, fields[0].Trim(), time, kind, line.Trim(), automatedImport);
        }
    }
}
