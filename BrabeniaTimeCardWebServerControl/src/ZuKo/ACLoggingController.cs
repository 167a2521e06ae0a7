/*
 * Serves the access-control pages: two actions render views, and the rest return JSON built from
 * the timecard database, passed through DevExtreme's DataSourceLoader where the grid sends load
 * options. GetACBookings reads one day's bookings, looks up the person and access name for each
 * one, and turns reason codes into German text through GetProperReason. The test page lists
 * licensed persons and all accesses. CheckAccess then runs a person, an access and a moment
 * through key and license checks before a stored procedure gives the verdict. CheckAccess reports
 * its outcome in the Code, Id and Text of an ErrorResultView.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Web.Mvc;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers.ZuKo
{
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class ACLoggingController : TcDbController
    {
        [System.Web.Mvc.HttpGetAttribute]
        [TcUserAuthorizationFilter(Function = Function.Accounting_InactiveEmployees, Operations = Operation.Read)]
        public ActionResult ACBookings()
        {
            ViewBag.PageName = "Zutrittsbuchungen";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            return View();
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Accounting_InactiveEmployees, Operations = Operation.Read)]
        public ActionResult GetACBookings(DataSourceLoadOptions loadOptions, DateTime date)
        {
            var bookings = new List<ACBookingView>();
            // Keeps bookings from midnight of the given day up to, but not including, the next
            // midnight, so a date carrying 14:30 still selects the whole day; rows are ordered by
            // booking time before the loader sorts or pages them.
            using (var dbEnum = timecardDB.tblAC_BOOKING.AsEnumerable()
                .Where(t => t.BookingTime >= date.Date && t.BookingTime < date.Date.AddDays(1))
                .OrderBy(t => t.BookingTime).GetEnumerator())
            {
                while (dbEnum.MoveNext())
                {
                    var booking = dbEnum.Current;
                    // Person starts as a placeholder and Access as the raw reference id, so a
                    // booking without a matching person or access row still shows something in
                    // both columns.
                    var item = new ACBookingView()
                    {
                        Id = booking.Id,
                        Person = "Unbekannte Person",
                        BookingTime = booking.BookingTime,
                        Access = booking.refAcAccess.ToString(),
                        AccessKey = booking.AccessKey,
                        Reason = booking.eReason,
                        ReasonText = booking.eReason.ToString()
                    };

                    // These reason codes are treated as status messages rather than key
                    // presentations, so the key is blanked; the person label is still replaced
                    // below if refPerson matches a person row.
                    switch (booking.eReason)
                    {
                        case 20: case 21: case 22: case 23: case 24: case 25: case 26:
                        case 31: case 32: case 39: case 40: case 41:
                            item.Person = "Zustandsmeldung"; item.AccessKey = string.Empty;
                            break;
                    }

                    var person = timecardDB.tblPERSON.Where(t => t.Id == booking.refPerson).FirstOrDefault();
                    if (person != null)
                    {
                        // Trim removes the leading space left by an empty title; when a name
                        // prefix exists it goes between first name and surname.
                        item.Person = (person.Title + " " + person.Firstname + " " + person.Surname).Trim();
                        if (!string.IsNullOrEmpty(person.NamePrefix))
                        {
                            item.Person = (person.Title + " " + person.Firstname + " " + person.NamePrefix + " " + person.Surname).Trim();
                        }
                    }

                    // Replaces the plain number set in the initializer with readable text.
                    item.ReasonText = GetProperReason(booking.eReason);

                    var access = timecardDB.tblAC_ACCESS.Where(t => t.Id == booking.refAcAccess).FirstOrDefault();
                    if (access != null)
                    {
                        item.Access = access.Name;
                    }
                    bookings.Add(item);
                }
            }
            // The grid's filtering, sorting and paging options are applied in memory to the
            // finished list.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(bookings, loadOptions)), "application/json");
        }

        /// <summary>
        /// Maps a booking reason code to German text, and several codes share a text: 0 and 8 both
        /// give the allowed text. Codes without a case fall to the enum name, and an enum value
        /// without a name prints as its number, so 99 yields "99". The catch also returns the
        /// number if the conversion throws.
        /// </summary>
        private static string GetProperReason(int reason)
        {
            try
            {
                switch (reason)
                {
                    case 0: case 8: return "Zutritt erlaubt";
                    case 2: case 10: return "Ausweis gesperrt";
                    case 1: case 9: return "Zutritt verweigert";
                    case 3: case 11: return "Unbekannter Ausweis";
                    case 5: return "Zutritt verweigert";
                    case 20: return "Gehäuse geöffnet";
                    case 21: return "Gehäuse geschlossen";
                    case 26: return "Verletzung der Schließzeit";
                    case 31: return "Türe wurde geöffnet";
                    case 32: return "Türe wurde geschlossen";
                    case 25: return "Maximale Offenzeit überschritten";
                    case 41: return "Zutrittskontrolldatei veraltet";
                    case 22: return "Externer Sensor ausgefallen";
                    case 23: return "Externer Sensor aktiv, aber funktioniert nicht richtig";
                    case 24: return "Externer Sensor OK";
                    case 50: return "Zutritt erlaubt (Offline)";
                    case 51: return "Zutritt verweigert (Offline)";
                    case 52: return "Ausweis gesperrt (Offline)";
                    case 53: return "Unbekannter Schlüssel (Offline)";
                    case 55: return "Zutritt verweigert (Offline)";
                    case 40: return "Übertragung der Zutrittsdaten fehlgeschlagen";
                    case 39: return "Übertragung der Zutrittsdaten erfolgreich";
                    default:
                        return ((EntityFramework.IAccessControlManagerState)reason).ToString();
                }
            }
            catch (Exception)
            {
                return reason.ToString();
            }
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.ZUKO_ZutrittskontrolleTest, Operations = Operation.Read)]
        public ActionResult ACTest()
        {
            ViewBag.PageName = "Zutrittstest";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            var personId = DbHelper.GetCurrentPersonId(timecardDB);
            // The signed-in person counts only with a license row flagged for access control whose
            // validity began before now and has either no end or an end after now.
            var validAccess = timecardDB.tblAC_PERSON.Where(t => t.refPerson == personId && t.UseACLicense && t.ValidFrom < DateTime.Now && (!t.ValidTo.HasValue || t.ValidTo.Value > DateTime.Now)).Any();
            // Null tells the view that the signed-in person has no current license, so no person
            // is preselected.
            ViewBag.PersonId = validAccess ? (int?)personId : null;
            return View();
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.ZUKO_ZutrittskontrolleTest, Operations = Operation.Read)]
        public ActionResult GetZuKoPersons(DataSourceLoadOptions loadOptions)
        {
            // The session's Webclient supplies two extra permissions: Update1 is passed as
            // changeAll and Update2 as seeAll when asking DbHelper which person ids may be listed.
            var webclient = HttpContext.Session["Webclient"] as Webclient;
            var changeAll = webclient.IsFunctionAllowed(Function.ZUKO_ZutrittskontrolleTest, Operation.Update1);
            var seeAll = webclient.IsFunctionAllowed(Function.ZUKO_ZutrittskontrolleTest, Operation.Update2);
            var validPersons = DbHelper.GetAllowedPersons(timecardDB, changeAll, seeAll, false);
            var persons = new List<PersonView>();
            foreach (var personDb in timecardDB.tblPERSON)
            {
                if (validPersons.Contains(personDb.Id))
                {
                    // Only the first access-control row of each person is checked; the person is
                    // listed only if that row exists and has the license flag set.
                    var validAccess = personDb.tblAC_PERSON.FirstOrDefault();
                    if (validAccess != null && validAccess.UseACLicense)
                    {
                        var item = new PersonView() { Id = personDb.Id, Lastname = personDb.Surname, Firstname = personDb.Firstname };
                        // Builds "Prefix Surname, Title Firstname" and leaves out missing parts;
                        // surname Berg, prefix van, title Dr. and first name Anna give "van Berg,
                        // Dr. Anna".
                        item.Name = personDb.Surname + ", ";
                        if (!string.IsNullOrEmpty(personDb.NamePrefix))
                        {
                            item.Name = personDb.NamePrefix + " " + personDb.Surname + ", ";
                        }
                        if (string.IsNullOrEmpty(personDb.Title))
                        {
                            item.Name += personDb.Firstname;
                        }
                        else
                        {
                            item.Name += personDb.Title + " " + personDb.Firstname;
                        }
                        persons.Add(item);
                    }
                }
            }

            // Sorting uses the separate Lastname and Firstname fields, not the built display name,
            // so a prefix does not change the order.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(persons.OrderBy(t => t.Lastname).ThenBy(t => t.Firstname), loadOptions)), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.ZUKO_ZutrittskontrolleTest, Operations = Operation.Read)]
        public ActionResult GetZuKoAccesses(DataSourceLoadOptions loadOptions)
        {
            var accesses = new List<ACAccessView>();
            foreach (var accessDb in timecardDB.tblAC_ACCESS)
            {
                var item = new ACAccessView()
                {
                    Id = accessDb.Id,
                    Name = accessDb.Name,
                    Description = accessDb.Description,
                    OpenSignalInSec = accessDb.OpenSignalInSec
                };
                accesses.Add(item);
            }

            // Every access row is returned, sorted by name, with no filter by person or
            // permission.
            return Content(JsonConvert.SerializeObject(
                DataSourceLoader.Load(accesses.OrderBy(t => t.Name), loadOptions)),
                "application/json");
        }

        /// <summary>
        /// Checks in order and returns at the first failure: a usable key, then the person's
        /// license row, its flag and its validity window, and only then the stored procedure. Each
        /// failure sets Code 2 with a German message and leaves Id at -1. A check that reaches the
        /// procedure keeps Code 0 and sets Id to 1 for allowed or 2 for denied.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.ZUKO_ZutrittskontrolleTest, Operations = Operation.Read)]
        public ActionResult CheckAccess(int person, int access, DateTime date)
        {
            var errorView = new ErrorResultView() { Code = 0, Id = -1, Text = "Zutrittsprüfung" };

            // 1. Check If The Person Has A Valid Key
            var key = timecardDB.tblACCESS_KEY.Where(t => t.refPerson == person &&
                t.State == 0 &&
                !t.Deleted &&
                t.ValidFrom <= date && (!t.ValidTo.HasValue || t.ValidTo.Value >= date)).FirstOrDefault();
            // A key counts only if State is 0, it is not deleted, and its validity window contains
            // date, with both ends inclusive.
            if (key == null)
            {
                errorView.Code = 2; // Fehlermeldung
                // Separates a person whose keys all fail those rules from a person who has no key
                // at all.
                if (timecardDB.tblACCESS_KEY.Where(t => t.refPerson == person).Any())
                {
                    errorView.Text = "Der Zugangsschlüssel der Person ist nicht gültig (der Schlüssel ist gesperrt, verloren oder abgelaufen)";
                }
                else
                {
                    errorView.Text = "Diese Person hat keinen Zugangsschlüssel";
                }
                return Content(JsonConvert.SerializeObject(errorView), "application/json");
            }

            // 2. Check If The Person Has A Valid Access Control License
            var acPerson = timecardDB.tblAC_PERSON.Where(t => t.refPerson == person).FirstOrDefault();
            if (acPerson == null)
            {
                errorView.Code = 2; // Fehlermeldung
                errorView.Text = "Person nutzt nicht die Zutrittskontrolle";
                return Content(JsonConvert.SerializeObject(errorView), "application/json");
            }
            if (!acPerson.UseACLicense)
            {
                errorView.Code = 2; // Fehlermeldung
                errorView.Text = "Person hat keine gültige Lizenz für Zutrittskontrolle";
                return Content(JsonConvert.SerializeObject(errorView), "application/json");
            }
            // The start is inclusive, so a date equal to ValidFrom passes; a date equal to ValidTo
            // also passes the next check.
            if (acPerson.ValidFrom > date)
            {
                errorView.Code = 2; // Fehlermeldung
                errorView.Text = "Zutritt vor Gültigkeitsbeginn der Zutrittskontrolle für diese Person";
                return Content(JsonConvert.SerializeObject(errorView), "application/json");
            }
            if (acPerson.ValidTo != null)
            {
                if (acPerson.ValidTo.Value < date)
                {
                    errorView.Code = 2; // Fehlermeldung
                    errorView.Text = "Zutritt nach Gültigkeitsende der Zutrittskontrolle für diese Person";
                    return Content(JsonConvert.SerializeObject(errorView), "application/json");
                }
            }

            // Receives the procedure's result as an output parameter; only the value 1 counts as
            // allowed, and any other value counts as denied.
            var accessResult = new ObjectParameter("accessAllowed", typeof(int));
            timecardDB.uspHasAccessForPerson(access, person, date, false, accessResult);

            if ((int)accessResult.Value == 1)
            {
                errorView.Id = 1;
                errorView.Text = "Zutritt erlaubt";
            }
            else
            {
                errorView.Id = 2;
                errorView.Text = "Zutritt verboten";
            }

            return Content(JsonConvert.SerializeObject(errorView), "application/json");
        }
    }
}
