using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Models;

namespace Brabenia.TimeCard.WebServer.Data.Models
{
    /// <summary>
    /// Lookups of bookings the pages share: a person's booking day, the days of an absence, the
    /// bookings of a day for the bookings list.
    /// </summary>
    public static partial class DbHelper
    {
        /// <summary>
        /// The booking day of the person on the date: from the day begin of the working profile in
        /// force (the date plus its BeginAddHours; midnight without one) to the next day's.
        /// </summary>
        public static void GetBookingTimeLimits(TIMECARDEntities ctx, int personId, DateTime date, out DateTime limitStart, out DateTime limitEnd)
        {
            var person = ctx.tblPERSON.Find(personId);
            limitStart = person == null ? date.Date : ctx.GetDayProfile(person, date.Date).Begin;
            limitEnd = limitStart.AddDays(1);
        }

        /// <summary>
        /// The first (direction -1) or last (direction 1) day of the absence the booking carries, as
        /// far as the person has it booked on the days next to the date; with overFreeDays also over
        /// days without a target time between them. With update, the comment and start time are
        /// written to the absence on each of these days.
        /// </summary>
        public static DateTime GetLimitDate(TIMECARDEntities ctx, DateTime date, int personId, tblBOOKING booking, int direction = -1, bool overFreeDays = false,
            bool update = false, string comment = null, TimeSpan? startTime = null)
        {
            int absenceId = booking.tblABSENCE_BOOKING.Select(t => t.refAbsence).FirstOrDefault();
            var person = ctx.tblPERSON.Find(personId);
            if (update)
                WriteAbsenceDay(ctx, booking, comment, startTime);
            DateTime limit = date.Date;
            for (DateTime day = date.Date.AddDays(direction); Math.Abs((day - date.Date).TotalDays) <= 366; day = day.AddDays(direction))
            {
                DateTime next = day.AddDays(1);
                var found = ctx.tblBOOKING.Where(t => t.refPerson == personId && t.eType == (int)BookingType.Absence && t.BookingTime >= day && t.BookingTime < next
                    && t.tblABSENCE_BOOKING.Any(a => a.refAbsence == absenceId)).FirstOrDefault();
                if (found != null)
                {
                    limit = day;
                    if (update)
                        WriteAbsenceDay(ctx, found, comment, startTime);
                }
                else if (!overFreeDays || person == null || ctx.GetDayProfile(person, day).TargetTime > 0)
                    break;
            }
            return limit;
        }

        private static void WriteAbsenceDay(TIMECARDEntities ctx, tblBOOKING booking, string comment, TimeSpan? startTime)
        {
            var extension = booking.tblBOOKING_EXT.FirstOrDefault();
            if (extension == null)
                booking.tblBOOKING_EXT.Add(extension = new tblBOOKING_EXT { refExecutingPerson = GetCurrentPersonId((ContextTIMECARD)ctx) });
            extension.Description = comment;
            foreach (var absence in booking.tblABSENCE_BOOKING)
                absence.StartTime = startTime;
        }

        /// <summary>
        /// Deletes the person's bookings of the absence the booking carries on the days from from to
        /// to (the booking itself excepted) at once, so that the days can be booked anew.
        /// </summary>
        public static void DeleteAbsences(TIMECARDEntities ctx, DateTime from, int personId, tblBOOKING booking, DateTime to)
        {
            int absenceId = booking.tblABSENCE_BOOKING.Select(t => t.refAbsence).FirstOrDefault();
            DateTime first = from.Date, end = to.Date.AddDays(1);
            foreach (var day in ctx.tblBOOKING.Where(t => t.refPerson == personId && t.Id != booking.Id && t.eType == (int)BookingType.Absence && t.BookingTime >= first && t.BookingTime < end
                && t.tblABSENCE_BOOKING.Any(a => a.refAbsence == absenceId)).ToList())
                ctx.tblBOOKING.Remove(day);
            ctx.SaveChanges();
        }

        /// <summary>
        /// The bookings of the person's booking day for the bookings list, times in the format
        /// given; with includeDeleted also the deleted ones (from the recorded changes), with
        /// corrBookings marked when an open correction application names them.
        /// </summary>
        public static List<BookingView> GetBookingsForUI(this ContextTIMECARD ctx, int personId, DateTime date, string timeFormat, bool? includeDeleted, bool? corrBookings)
        {
            GetBookingTimeLimits(ctx, personId, date, out DateTime start, out DateTime end);
            var views = new List<BookingView>();
            foreach (var booking in ctx.tblBOOKING.Where(t => t.refPerson == personId && t.BookingTime >= start && t.BookingTime < end).OrderBy(t => t.BookingTime).ToList())
            {
                var extension = booking.tblBOOKING_EXT.FirstOrDefault();
                views.Add(new BookingView
                {
                    Id = booking.Id,
                    BookingTime = booking.BookingTime,
                    Time = booking.BookingTime.ToString(timeFormat),
                    Type = booking.eType,
                    Info = BookingInfo(booking),
                    Comment = extension?.Description,
                    Creator = extension?.refExecutingPerson == null ? extension?.TerminalName : ctx.tblPERSON.Where(t => t.Id == extension.refExecutingPerson).Select(t => t.Surname + ", " + t.Firstname).FirstOrDefault(),
                    InCorrApp = corrBookings == true && ctx.ltblCORRAPP_BOOKING.Any(t => t.refBooking == booking.Id && !t.tblCORRAPP.Finished),
                });
            }
            if (includeDeleted == true)
            {
                string person = personId.ToString();
                var keys = ctx.tblEVENTLOG.Where(t => t.TableName == "tblBOOKING" && t.eAction == 3 && t.ColumnName == "refPerson" && t.Value == person).Select(t => t.TablePk).ToList();
                foreach (var row in ctx.tblEVENTLOG.Where(t => t.TableName == "tblBOOKING" && t.eAction == 3 && keys.Contains(t.TablePk)).ToList().GroupBy(t => t.TablePk))
                {
                    var values = row.GroupBy(t => t.ColumnName).ToDictionary(t => t.Key, t => t.First().Value);
                    if (!values.TryGetValue("BookingTime", out string time) || !values.TryGetValue("eType", out string type))
                        continue;
                    DateTime bookingTime = DateTime.Parse(time, System.Globalization.CultureInfo.InvariantCulture);
                    if (bookingTime < start || bookingTime >= end)
                        continue;
                    views.Add(new BookingView
                    {
                        Id = row.Key,
                        BookingTime = bookingTime,
                        Time = bookingTime.ToString(timeFormat),
                        Type = int.Parse(type),
                        Info = BookingInfo(new tblBOOKING { eType = int.Parse(type) }),
                        Creator = GetUserName(ctx, row.First().User, row.First().ActionTime),
                        IsDeleted = true,
                    });
                }
            }
            return views.OrderBy(t => t.BookingTime).ToList();
        }

        /// <summary>
        /// What a booking says in the list: its kind, with the project or reason it names; the
        /// day's rules and holiday bans show "-:--:--".
        /// </summary>
        private static string BookingInfo(tblBOOKING booking)
        {
            var project = booking.tblPROJECT_BOOKING.FirstOrDefault();
            string absence = booking.tblABSENCE_BOOKING.FirstOrDefault()?.tblABSENCE?.Name;
            switch ((BookingType)booking.eType)
            {
                case BookingType.Coming: return General.General.Coming;
                case BookingType.Going: return General.General.Going;
                case BookingType.ProjectBooking:
                    if (project == null)
                        return Timerecording.Timerecording.ProjectBooking;
                    return (project.Begin ? Timerecording.Timerecording.ProjectBegin : Timerecording.Timerecording.ProjectEnd) + ": " + project.tblPROJECT.Name;
                case BookingType.Absence: return absence ?? General.General.AbsenceBooking;
                case BookingType.AbsenceRequest: return General.General.AbsenceRequest + (absence == null ? string.Empty : ": " + absence);
                case BookingType.GoingWithReason: return General.General.GoingWithReason + (absence == null ? string.Empty : " (" + absence + ")");
                case BookingType.PresentReason: return General.General.ComingWithReason + (absence == null ? string.Empty : " (" + absence + ")");
                case BookingType.SystemgeneratedComing: return Timerecording.Timerecording.SystemgeneratedComing;
                case BookingType.SystemgeneratedGoing: return Timerecording.Timerecording.SystemgeneratedGoing;
                case (BookingType)BOOKINGTYPE.AccessPrivate: return General.General.Coming;
                default: return "-:--:--";
            }
        }
    }
}
