using System;
using System.Linq;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.Webterminal.Engine.Calculation
{
    /// <summary>
    /// What the daily balance calculation kept of a person's day: its first come and last go, and
    /// the breaks it took off the time present.
    /// </summary>
    public class DailyBalance
    {
        private static readonly int[] comeTypes = { (int)BookingType.Coming, (int)BookingType.PresentReason, (int)BookingType.SystemgeneratedComing, (int)WebServer.Models.BOOKINGTYPE.AccessPrivate };
        private static readonly int[] goTypes = { (int)BookingType.Going, (int)BookingType.GoingWithReason, (int)BookingType.SystemgeneratedGoing };

        /// <summary>
        /// The first come and the last go booked on the day. The calculation neither rounds nor
        /// moves single bookings, so there are no rounded and no evaluated times besides them (null).
        /// </summary>
        public void GetFirstLastBookingOfDay(ContextTIMECARD ctx, int personId, DateTime day, ref DateTime? firstCO, ref DateTime? firstCORounded, ref DateTime? firstCOOriginal,
            ref DateTime? lastGO, ref DateTime? lastGORounded, ref DateTime? lastGOOriginal)
        {
            DateTime from = day.Date, to = day.Date.AddDays(1);
            var bookings = ctx.tblBOOKING.Where(t => t.refPerson == personId && t.BookingTime >= from && t.BookingTime < to);
            firstCO = bookings.Where(t => comeTypes.Contains(t.eType)).OrderBy(t => t.BookingTime).Select(t => (DateTime?)t.BookingTime).FirstOrDefault();
            lastGO = bookings.Where(t => goTypes.Contains(t.eType)).OrderByDescending(t => t.BookingTime).Select(t => (DateTime?)t.BookingTime).FirstOrDefault();
            firstCORounded = null;
            firstCOOriginal = null;
            lastGORounded = null;
            lastGOOriginal = null;
        }

        /// <summary>
        /// The break time (seconds) the calculation took off the day of the daily balance; the first
        /// come and last go do not change it.
        /// </summary>
        public int? GetDailyBreakTime(ContextTIMECARD ctx, int dailyBalanceId, DateTime? firstCO, DateTime? lastGO)
        {
            return ctx.tblDAILY_BALANCE.Where(t => t.Id == dailyBalanceId).Select(t => (int?)t.BreakTime).FirstOrDefault();
        }
    }
}
