/*
 * Serves two read-only absence-request endpoints on the partial controller: a page view and an
 * iCalendar download. Display fills ViewBag with the caller's name, rights, a colour and two
 * applicant id lists, then renders the default view. CalendarFile loads one request and its
 * person, resolves a message profile, checks that the current person is among that profile's
 * recipients and returns a one-event .ics file. Both read through timecardDB and DbHelper, and
 * Display also reads the "Webclient" session entry.
 */
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Data.Entity;
using Common.Logging;
using System.Data.Entity.Infrastructure;
using Model = Brabenia.TimeCard.WebServer.Models.AbsenceApplicationView;
using System.Security.Cryptography;
using System.Data.Entity.SqlServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    using Brabenia.TimeCard.AbsenceApplication;

    public partial class AbsenceApplicationController : TcDbController
    {
        /// <summary>
        /// Callers need View rights on the Absence function; changing rights are checked inside the
        /// action.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.Absence, Operations = Operation.View)]
        public ActionResult Display(int? id)
        {
            ViewBag.PageName = AbsenceApplication.ViewRequest;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            var wc = Session["Webclient"] as Webclient;
            // Lets the view offer approval only to callers who also hold Change rights on
            // absences.
            ViewBag.IsApproveAbsAppAllowed = wc.IsFunctionAllowed(Function.Absence, Operation.Change);
            // Takes the RGB of the first absence type with eType 13 and formats it as six
            // upper-case hex digits, so 255 becomes "0000FF"; with no such row the default 0 gives
            // "000000".
            ViewBag.PHColor = ((TIMECARDEntities)timecardDB).tblABSENCE.Where(t => t.eType == 13).Select(t => t.RGB).FirstOrDefault().ToString("X06");

            var personId = DbHelper.GetCurrentPersonId(timecardDB);
            ViewBag.SelfId = personId;
            ViewBag.isSuperAdmin = wc.IsFunctionAllowed(Function.ChangeSuperAdmin, Operation.Change);

            var forCorrecting = new List<int>();
            var forApproving = new List<int>();

            // Applicant lists are fetched only when personId is 2 or more and the caller lacks
            // super-admin Change rights; otherwise both lists stay empty.
            var isSpvOfSomebody = personId >= 2;

            if (isSpvOfSomebody && !ViewBag.isSuperAdmin)
            {
                var tmpForApp = new List<fctgetAllApplicantsForSupervisor_Result>();
                var tmpForCorr = new List<fctgetAllApplicantsForSupervisor_Result>();

                // Fills both temporary lists through ref parameters in a single call.
                Model.fctGetAllApplicantsForSupervisor((TIMECARDEntities)timecardDB, personId, ref tmpForApp, ref tmpForCorr);

                if (tmpForApp.Any())
                    forCorrecting.AddRange(tmpForApp.Select(a => a.refPerson.GetValueOrDefault()).ToList());
                if (tmpForCorr.Any())
                    forApproving.AddRange(tmpForCorr.Select(a => a.refPerson.GetValueOrDefault()).ToList());
            }

            // Builds an array literal for the view, so ids 3 and 7 give "[3,7]" and an empty list
            // gives "[]".
            ViewBag.ApplicantsForAbsApp = "[" +
                    string.Join(",",
                        forCorrecting.Select(a => a.ToString()).ToArray()
                    ) +
                "]";

            ViewBag.ApplicantsForCorrApp = "[" +
                    string.Join(",",
                        forApproving.Select(a => a.ToString()).ToArray()
                    ) +
                "]";

            // The view receives 0 when no id is given.
            if (id != null)
            {
                ViewBag.Id = id;
            }
            else
            {
                ViewBag.Id = 0;
            }
            return View();
        }

        [TcUserAuthorizationFilter(Function = Function.Absence, Operations = Operation.View)]
        public ActionResult CalendarFile(int? id)
        {
            // Read without change tracking; a missing id or unknown request ends in an exception
            // instead of an empty file.
            var absApp = ((TIMECARDEntities)timecardDB).tblABSAPP.AsNoTracking().Where(t => t.Id == id).FirstOrDefault();
            if (absApp == null)
                throw new Exception(AbsenceApplication.ErrorRequestNotFound);

            var pers = ((TIMECARDEntities)timecardDB).tblPERSON.Where(t => t.Id == absApp.refPerson).FirstOrDefault();
            if (pers == null)
                throw new Exception(AbsenceApplication.ErrorRequestUnknownPerson);

            // Only the first group membership is used; its group's profile with Category 3 wins,
            // otherwise the person's own Category 3 profile is used, and either path throws if
            // none exists.
            var messageProfile = -1;
            var groupMembership = pers.ltblPERSON_APPLICATIONGROUPS.FirstOrDefault();
            if (groupMembership != null)
            {
                var owningGroup = groupMembership.tblGROUP;
                var messageProfile1 = owningGroup.ltblPERSON_MESSAGEPROFILE.Where(t => t.Category == 3).FirstOrDefault();
                if (messageProfile1 == null)
                    throw new Exception(AbsenceApplication.ErrorRequestUnknownRecipients);

                messageProfile = messageProfile1.refMessageProfile;
            }
            else
            {
                var messageProfile1 = pers.ltblPERSON_MESSAGEPROFILE.Where(t => t.Category == 3).FirstOrDefault();
                if (messageProfile1 == null)
                    throw new Exception(AbsenceApplication.ErrorRequestUnknownRecipients);

                messageProfile = messageProfile1.refMessageProfile;
            }

            var personId = DbHelper.GetCurrentPersonId(timecardDB);
            // Only people returned as recipients for this profile, person and request may download
            // the file; everyone else gets an exception.
            var superAdminRecipients = ((TIMECARDEntities)timecardDB).fctGetRecieverIds(messageProfile, absApp.refPerson, 3, id).Select(t => t.ids);
            if (!superAdminRecipients.Contains(personId))
                throw new Exception(AbsenceApplication.ErrorCalendarRights);

            // The last detail row supplies the dates, and a request without details is rejected.
            var appDet = absApp.tblABSAPP_DETAILS.LastOrDefault();
            if (appDet == null)
                throw new Exception(AbsenceApplication.RequestIncomplete);

            var begin = appDet.Begin;
            // iCalendar treats a DATE-valued DTEND as exclusive, so one day is added: an absence
            // ending on the 6th is written with DTEND on the 7th and still covers the 6th.
            var end = appDet.End.AddDays(1);
            var firstName = "";

            // Title, first name, optional prefix and surname are joined by spaces, and Trim drops
            // the leading space left by an empty title.
            if (string.IsNullOrEmpty(pers.NamePrefix))
                firstName = ((pers.Title) + " " + pers.Firstname + " " + pers.Surname).Trim();
            else
                firstName = ((pers.Title) + " " + pers.Firstname + " " + pers.NamePrefix + " " + pers.Surname).Trim();

            var type = absApp.tblABSENCE.Name;

            // Each property line is ended with Environment.NewLine while building a single VEVENT
            // inside a VCALENDAR.
            var VEVENT = "BEGIN:VCALENDAR" + Environment.NewLine;
            VEVENT = VEVENT + "VERSION:2.0" + Environment.NewLine;
            VEVENT = VEVENT + "PRODID: timeCard" + Environment.NewLine;
            VEVENT = VEVENT + "METHOD: PUBLISH" + Environment.NewLine;
            VEVENT = VEVENT + "BEGIN:VEVENT" + Environment.NewLine;
            VEVENT = VEVENT + "STATUS:CONFIRMED" + Environment.NewLine;
            VEVENT = VEVENT + "LOCATION:" + Environment.NewLine;
            VEVENT = VEVENT + "SUMMARY:" + firstName + ": " + type + Environment.NewLine;
            // The request id goes into the description, so the entry can be traced back to its
            // request.
            VEVENT = VEVENT + "DESCRIPTION:timeCard Antrag " + id.ToString() + Environment.NewLine;
            VEVENT = VEVENT + "CLASS: PUBLIC" + Environment.NewLine;
            VEVENT = VEVENT + "DTSTART;VALUE=DATE:" + begin.ToString("yyyyMMdd") + Environment.NewLine;
            VEVENT = VEVENT + "DTEND;VALUE=DATE:" + end.ToString("yyyyMMdd") + Environment.NewLine;
            VEVENT = VEVENT + "DTSTAMP:" + DateTime.Now.ToString("yyyyMMddTHHmmss") + Environment.NewLine;
            VEVENT = VEVENT + "END:VEVENT" + Environment.NewLine;
            VEVENT = VEVENT + "END:VCALENDAR" + Environment.NewLine;

            var encoding = new UTF8Encoding();
            // The text is encoded as UTF-8 so non-ASCII names survive in the file.
            var byteArray = encoding.GetBytes(VEVENT);
            var filename = AbsenceApplication.Request + id.ToString() + ".ics";

            // Served as a generic binary stream, so the browser saves it under the request-based
            // .ics name.
            return File(byteArray, "application/octet-stream", filename);
        }
    }
}
