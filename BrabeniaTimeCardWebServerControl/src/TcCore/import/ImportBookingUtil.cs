using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brabenia.TimeCard.Core.Terminal.Terminal3;
using Brabenia.TimeCard.EntityFramework;
using TcCore.terminal;
using Brabenia.TimeCard.WebServer.Models;

namespace TcCore.import
{
    /// <summary>
    /// The import of the bookings terminals stored offline: their files are read into shadow
    /// bookings (tblSHADOW_BOOKING), which are checked, given a person where the key named none,
    /// and taken over as bookings.
    /// </summary>
    public static class ImportBookingUtil
    {
        /// <summary>
        /// Reads an uploaded offline file (stored at pathInStorage, named clientFileName on the
        /// client) into the shadow bookings, the terminal named as the file. A line that is a JSON
        /// object is a Terminal 3 booking, any other one of an older terminal; empty lines are
        /// skipped. 1 when every line was a booking, else 0 (the bookings read are kept). The
        /// stored file is deleted.
        /// </summary>
        public static int ReadFilesToDatabase(TIMECARDEntities ctx, string clientFileName, string pathInStorage)
        {
            if (string.IsNullOrEmpty(pathInStorage) || !File.Exists(pathInStorage))
                return 0;
            string terminalName = Path.GetFileNameWithoutExtension(clientFileName);
            bool allRead = true;
            foreach (string line in File.ReadAllLines(pathInStorage).Where(l => !string.IsNullOrWhiteSpace(l)))
            {
                bool read = line.TrimStart().StartsWith("{")
                    ? TerminalDreiOfflineUtils.InsertIntoShadowBookings(ctx, line, terminalName)
                    : TerminalLegacyOfflineUtils.InsertIntoShadowBookingsSelect(ctx, line, terminalName);
                allRead &= read;
            }
            File.Delete(pathInStorage);
            return allRead ? 1 : 0;
        }

        /// <summary>
        /// Adds a come (1) or go (2) booking read at a terminal to the shadow bookings, with the
        /// person whose card the key was at that time, and saves it. A booking the shadow bookings
        /// hold already (same terminal, key, time and kind) is not added again. False when the
        /// booking has another kind or no key.
        /// </summary>
        public static bool AddShadowBooking(TIMECARDEntities ctx, string terminalName, string accessKey, DateTime bookingTime, int kind, string line, bool automatedImport)
        {
            if (string.IsNullOrWhiteSpace(accessKey) || (kind != (int)BookingType.Coming && kind != (int)BookingType.Going) || bookingTime == default(DateTime))
                return false;
            if (ctx.tblSHADOW_BOOKING.Any(t => t.TerminalName == terminalName && t.AccessKey == accessKey && t.BookingTime == bookingTime && t.eType == kind))
                return true;
            int? personId = ctx.tblACCESS_KEY.Where(t => t.AccessKey == accessKey && t.eType == AccessKey.cARD && !t.Deleted && t.ValidFrom <= bookingTime
                && (t.ValidTo == null || t.ValidTo >= bookingTime)).Select(t => (int?)t.refPerson).FirstOrDefault();
            ctx.tblSHADOW_BOOKING.Add(new tblSHADOW_BOOKING
            {
                PersonId = personId,
                TerminalName = terminalName,
                AccessKey = accessKey,
                BookingTime = bookingTime,
                eType = kind,
                Line = line,
                ImportTime = DateTime.Now,
                AutomatedImport = automatedImport,
            });
            ctx.SaveChanges();
            return true;
        }

        /// <summary>
        /// Takes the shadow bookings over as terminal bookings of their persons (automatedImport:
        /// only those a program sent), recalculates the persons' daily balances from the first day
        /// taken over, and removes them from the shadow bookings. A shadow booking without a
        /// person, or whose person does not record times (no employee with the time-recording
        /// licence), stays. A booking the person has already is not made twice. Returns the ids
        /// taken over.
        /// </summary>
        public static List<int> ImportShadowBookings(TIMECARDEntities ctx, List<int> ids, bool automatedImport)
        {
            var imported = new List<int>();
            var firstDays = new Dictionary<int, DateTime>();
            int? executing = ctx.viewLOGINDATA.Select(t => (int?)t.PersonId).FirstOrDefault();
            var shadows = ctx.tblSHADOW_BOOKING.Where(t => ids.Contains(t.Id) && t.PersonId != null && (!automatedImport || t.AutomatedImport))
                .OrderBy(t => t.BookingTime).ToList();
            foreach (var shadow in shadows)
            {
                int personId = shadow.PersonId.Value;
                if (!ctx.tblEMPLOYEE.Any(t => t.refPerson == personId && t.UseEmployeeLicense))
                    continue;
                if (!ctx.tblBOOKING.Any(t => t.refPerson == personId && t.BookingTime == shadow.BookingTime && t.eType == shadow.eType))
                {
                    var booking = new tblBOOKING { refPerson = personId, BookingTime = shadow.BookingTime, eType = shadow.eType, eSubSystem = (int)SubSystem.BookingMachine };
                    booking.tblBOOKING_EXT.Add(new tblBOOKING_EXT { refExecutingPerson = executing, TerminalName = shadow.TerminalName });
                    ctx.tblBOOKING.Add(booking);
                }
                ctx.tblSHADOW_BOOKING.Remove(shadow);
                imported.Add(shadow.Id);
                if (!firstDays.TryGetValue(personId, out DateTime first) || shadow.BookingTime.Date < first)
                    firstDays[personId] = shadow.BookingTime.Date;
            }
            ctx.SaveChanges();
            foreach (var person in firstDays)
                ctx.uspCalculateDailyBalance(person.Key, person.Value, DateTime.Today, false);
            return imported;
        }
    }
}
