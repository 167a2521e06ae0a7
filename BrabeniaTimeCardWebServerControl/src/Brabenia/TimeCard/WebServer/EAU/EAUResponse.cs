using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Controllers;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using eAU_DbMgr;

namespace Brabenia.TimeCard.WebServer.EAU
{
    /// <summary>
    /// Brings the eAU system's news into the time recording: the requests the eAU agent sent and
    /// the insurers' replies it stored become states of the illnesses' certificates, and the sick
    /// days of an illness follow its period and certificates.
    /// </summary>
    public static class EAUResponse
    {
        /// <summary>
        /// The description of the state of a request that withdraws the sick note.
        /// </summary>
        private const string StornoRequested = "Stornierung der Krankmeldung";

        /// <summary>
        /// Takes over the requests sent and the replies received since the last transfer, each
        /// once (tblREQUEST/tblRESPONSE.Transferred), as states of the illness the sick leave was
        /// handed over for: a sent request is Requested (one that withdraws the sick note carries a
        /// description); a reply with an error code is Rejected, one with a certificate Received
        /// (with the certificate's data; a cancelled certificate Storno), one with a hospital stay
        /// HospitalPeriod, any other NotAvailable. The sick days of each illness concerned are
        /// brought up to date and each new state is notified. Requests and replies of illnesses
        /// that no longer exist are passed over.
        /// </summary>
        public static void TransferEAUtoTimecardDB(ContextTIMECARD timecardDB, ContextEAU eauDB)
        {
            var added = new List<Tuple<tblILLNESS, ltblILLNESS_STATE>>();

            foreach (var request in eauDB.tblREQUESTs.Include(r => r.tblSICKLEAVE).Where(r => r.Sent != null && !r.Transferred).OrderBy(r => r.Id).ToList())
            {
                request.Transferred = true;
                tblILLNESS illness = timecardDB.tblILLNESS.Find(request.tblSICKLEAVE.IdOriginal);
                if (illness == null)
                {
                    continue;
                }

                var state = new ltblILLNESS_STATE
                {
                    Created = request.Sent.Value,
                    eState = (int)AuState.Requested,
                    Description = request.tblSICKLEAVE.Storno ? StornoRequested : null,
                };
                illness.ltblILLNESS_STATE.Add(state);
                added.Add(Tuple.Create(illness, state));
            }

            foreach (var response in eauDB.tblRESPONSEs.Include(r => r.tblREQUEST.tblSICKLEAVE).Where(r => !r.Transferred).OrderBy(r => r.Id).ToList())
            {
                response.Transferred = true;
                tblILLNESS illness = timecardDB.tblILLNESS.Find(response.tblREQUEST.tblSICKLEAVE.IdOriginal);
                if (illness == null)
                {
                    continue;
                }

                var state = new ltblILLNESS_STATE
                {
                    Created = response.Received,
                    Description = response.Message,
                    FollowUp = response.FollowUp,
                    DiagnoseDate = response.DiagnoseDate,
                    Unfall = response.Accident,
                    ArbeitsUnfall = response.WorkAccident,
                    DArzt = response.DArzt,
                    Storno = response.StornoDate.HasValue,
                    StornoDate = response.StornoDate,
                    KHFrom = response.KHFrom,
                    KHTo = response.KHTo,
                };

                if (response.Code != 0)
                {
                    state.eState = (int)AuState.Rejected;
                    state.Description = response.Code + ": " + response.Message;
                }
                else if (response.From.HasValue || response.To.HasValue)
                {
                    state.eState = (int)AuState.Received;
                    state.From = response.From;
                    state.To = response.To;
                }
                else if (response.KHFrom.HasValue)
                {
                    state.eState = (int)AuState.HospitalPeriod;
                    state.From = response.KHFrom;
                    state.To = response.KHTo;
                }
                else
                {
                    state.eState = (int)AuState.NotAvailable;
                }

                illness.ltblILLNESS_STATE.Add(state);
                added.Add(Tuple.Create(illness, state));
            }

            // The time recording first: should it fail, the eAU side still offers everything anew.
            timecardDB.SaveChanges();
            eauDB.SaveChanges();

            foreach (tblILLNESS illness in added.Select(a => a.Item1).Distinct().ToList())
            {
                UpdateSickdays(timecardDB, illness);
            }

            foreach (Tuple<tblILLNESS, ltblILLNESS_STATE> state in added)
            {
                timecardDB.uspGenerateUserNotifications(state.Item1.refPerson, 14, state.Item2.Id, string.Empty);
            }
        }

        /// <summary>
        /// Books the illness's absence on each day of its period (none once it is cancelled), a
        /// whole day each, and removes the sick days outside it; each sick day gets the state of its
        /// certificate: Received where a certificate (received or recorded, not cancelled) covers
        /// it; none where no certificate is needed (the illness is no longer than the required
        /// period and the doctor issued none); Requested while the last request of the certificate
        /// awaits its reply; else NotAvailable. The daily balances of the changed days are
        /// calculated anew.
        /// </summary>
        public static void UpdateSickdays(ContextTIMECARD timecardDB, tblILLNESS illness)
        {
            var states = new Dictionary<DateTime, int?>();
            if (illness.From.HasValue && illness.To.HasValue)
            {
                for (DateTime day = illness.From.Value.Date; day <= illness.To.Value.Date; day = day.AddDays(1))
                {
                    states.Add(day, DayState(timecardDB, illness, day));
                }
            }

            var changed = new List<DateTime>();
            foreach (tblBOOKING booking in timecardDB.tblBOOKING.Include(b => b.tblABSENCE_BOOKING).Where(b => b.tblABSENCE_BOOKING.Any(a => a.refIllness == illness.Id)).ToList())
            {
                DateTime day = booking.BookingTime.Date;
                if (!states.TryGetValue(day, out int? state))
                {
                    timecardDB.tblBOOKING.Remove(booking);
                    changed.Add(day);
                    continue;
                }

                foreach (tblABSENCE_BOOKING absenceBooking in booking.tblABSENCE_BOOKING)
                {
                    absenceBooking.eAUState = state;
                }
                states.Remove(day);
            }

            tblABSENCE absence = timecardDB.tblABSENCE.Find(illness.refAbsence);
            int executingPerson = DbHelper.GetCurrentPersonId(timecardDB);
            foreach (KeyValuePair<DateTime, int?> day in states)
            {
                var booking = new tblBOOKING
                {
                    refPerson = illness.refPerson,
                    eType = (int)BookingType.Absence,
                    BookingTime = day.Key.AddHours(18).AddSeconds(-1),
                    eSubSystem = (int)subSystemsTR.Web,
                };
                booking.tblBOOKING_EXT.Add(new tblBOOKING_EXT { refExecutingPerson = executingPerson > 0 ? executingPerson : (int?)null });
                booking.tblABSENCE_BOOKING.Add(new tblABSENCE_BOOKING
                {
                    refAbsence = illness.refAbsence,
                    IsWorkingTime = absence != null && absence.IsWorkingTime,
                    eDurationState = (int)BookingDuration.WholeDay,
                    refIllness = illness.Id,
                    eAUState = day.Value,
                });
                timecardDB.tblBOOKING.Add(booking);
                changed.Add(day.Key);
            }

            timecardDB.SaveChanges();

            if (changed.Any())
            {
                timecardDB.uspCalculateDailyBalance(illness.refPerson, changed.Min(), changed.Max(), false);
            }
        }

        /// <summary>
        /// The state of the certificate on a day of the illness (see UpdateSickdays).
        /// </summary>
        private static int? DayState(ContextTIMECARD timecardDB, tblILLNESS illness, DateTime day)
        {
            if (illness.ltblILLNESS_STATE.Any(s => (s.eState == (int)AuState.Received || s.eState == (int)AuState.Acknowledgment) && !s.Storno
                && s.To.HasValue && (s.From ?? illness.From.Value).Date <= day && s.To.Value.Date >= day))
            {
                return (int)AuState.Received;
            }

            int illDays = (int)(illness.To.Value.Date - illness.From.Value.Date).TotalDays + 1;
            if (!illness.eAUAvailable && illDays <= RequiredPeriod(timecardDB, illness.refPerson))
            {
                return null;
            }

            // The last request or reply: a request still awaits its reply when no reply followed it.
            ltblILLNESS_STATE last = illness.ltblILLNESS_STATE.Where(s => s.eState == (int)AuState.Requested || s.eState == (int)AuState.Received || s.eState == (int)AuState.NotAvailable || s.eState == (int)AuState.Rejected)
                .OrderBy(s => s.Created).LastOrDefault();
            return last != null && last.eState == (int)AuState.Requested ? (int)AuState.Requested : (int)AuState.NotAvailable;
        }

        /// <summary>
        /// The days of illness after which the person needs a certificate: the person's own
        /// setting, else the illness settings', else the default.
        /// </summary>
        private static int RequiredPeriod(ContextTIMECARD timecardDB, int personId)
        {
            string key = timecardDB.viewSettingsKeyname.FirstOrDefault().eAURequired;
            int? period = timecardDB.tblUSERSETTINGS.Where(x => x.refPerson == personId && x.Key == tblUSERSETTINGS.USER_AU_PERIOD).Select(x => x.IntValue).FirstOrDefault()
                ?? timecardDB.tblSETTINGS.Where(s => s.Key == key).Select(s => s.IntValue).FirstOrDefault();
            return period ?? IllnessController.DefaultRequiredPeriodAU;
        }
    }
}
