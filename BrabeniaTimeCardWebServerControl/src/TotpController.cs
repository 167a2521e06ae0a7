/*
 * Runs the TOTP two-factor setup for persons through JSON endpoints. GetTotp stores a new
 * temporary secret in SecretTemp, stamps it with CreatedTemp and returns a provisioning URI for a
 * QR code. ConfirmToken must then receive a matching token within 60 seconds, and only then is
 * SecretTemp copied into Secret. ExpectedToken shows the current token of the confirmed secret,
 * and GetPersons lists persons with their TOTP state for a DevExtreme grid. Every action reads the
 * caller's rights from the session Webclient and only acts on ids returned by
 * DbHelper.GetAllowedPersons.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;

using Microsoft.Kiota.Abstractions;

using Newtonsoft.Json;

using Brabenia.TimeCard.Core.Totp;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    #region Controller

    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class TotpController : TcDbController
    {
        #region Action Methods

        [Filter.TcUserAuthorizationFilter(Function = Security.Function.PersonalData, Operations = Security.Operation.View)]
        public ActionResult Index()
        {
            ViewBag.PageName = "2FA verwalten";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            return View();
        }

        [HttpGet]
        [Filter.TcUserAuthorizationFilter(Function = Security.Function.PersonalData, Operations = Security.Operation.View)]
        public ActionResult GetTotp(int id)
        {
            // These defaults are returned as they are when the person is missing, not permitted or
            // has no user: empty name, no QR code, both flags false.
            TotpView result = new TotpView() { Name = String.Empty, Required = false, CodeExists = false };
            var Webclient = System.Web.HttpContext.Current.Session["Webclient"] as Webclient;
            bool viewPersonalData = Webclient.IsFunctionAllowed(Security.Function.PersonalData, Security.Operation.View);
            bool editPersonalData = Webclient.IsFunctionAllowed(Security.Function.PersonalData, Security.Operation.Edit);

            // The view and edit rights of the session client, passed to
            // DbHelper.GetAllowedPersons, decide which person ids this action may touch.
            var allowedPersonIds = DbHelper.GetAllowedPersons(timecardDB, viewPersonalData, editPersonalData, true);

            tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == id).FirstOrDefault();

            // The person must both exist and be in the permitted id list; otherwise nothing is
            // created or changed.
            if (person != null && allowedPersonIds.Contains(id))
            {
                // Only the first user of the person and that user's first TOTP row are used.
                tblUSER user = person.tblUSER.FirstOrDefault();
                if (user != null)
                {
                    var totp = user.tblUSER_TOTP.FirstOrDefault();
                    if (totp == null)
                    {
                        // A missing TOTP row is created with Required false and a zero fail
                        // counter so the temporary secret has a place to live.
                        totp = new tblUSER_TOTP()
                        {
                            Required = false,
                            FailCounter = 0,
                        };
                        user.tblUSER_TOTP.Add(totp);
                    }

                    // Each call replaces any pending SecretTemp, so a QR code from an earlier call
                    // can no longer be confirmed; the confirmed Secret stays untouched until
                    // ConfirmToken succeeds.
                    var newBase32Secret = Base32.Random(20);
                    totp.SecretTemp = newBase32Secret;
                    // CreatedTemp starts the 60-second window that ConfirmToken checks, both in
                    // local time.
                    totp.CreatedTemp = DateTime.Now;
                    var urlTotp = new Totp(totp.SecretTemp, "timeCard");
                    // The URI is built from the temporary secret, the issuer "timeCard" and the
                    // user name, for an authenticator app to scan.
                    result.QRCode = urlTotp.ProvisioningUri(user.UserName);
                    result.Required = totp.Required;
                    // CodeExists tells the page whether an already confirmed secret exists, apart
                    // from the pending one.
                    result.CodeExists = !String.IsNullOrEmpty(totp.Secret);
                    result.Name = (person.Firstname + " " + person.Surname);
                }
            }

            var rslt = new ErrorResultView() { Code = 0, Text = String.Empty };
            // The save runs even when no person matched, in which case there is nothing new to
            // store.
            DbHelper.SaveChanges(timecardDB, rslt, "Fehler beim Erzeugen des neuen Codes", true);
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [HttpGet]
        [Filter.TcUserAuthorizationFilter(Function = Security.Function.PersonalData, Operations = Security.Operation.View)]
        public ActionResult ConfirmToken(int id, string token, bool required)
        {
            // Code 4 remains when the person, the user or the TOTP row is missing, and nothing is
            // changed.
            ErrorResultView result = new ErrorResultView() { Code = 4, Text = "TOTP Code für Bestätigung nicht wurde nicht gefunden." };
            var Webclient = System.Web.HttpContext.Current.Session["Webclient"] as Webclient;
            bool viewPersonalData = Webclient.IsFunctionAllowed(Security.Function.PersonalData, Security.Operation.View);
            bool editPersonalData = Webclient.IsFunctionAllowed(Security.Function.PersonalData, Security.Operation.Edit);

            // Code 3 is returned for an id outside the permitted list, before any person is loaded
            // or saved.
            if (!DbHelper.GetAllowedPersons(timecardDB, viewPersonalData, editPersonalData, true).Contains(id))
            {
                result.Code = 3;
                result.Text = "Sie haben keine Berechtigung zum Anlegen eines TOTP Codes für diese Person.";
                return Content(JsonConvert.SerializeObject (result), "application/json");
            }

            // Code 88 stops changes for a person that DbHelper.IsUserLocked reports as locked.
            if (DbHelper.IsUserLocked(timecardDB, id))
            {
                result.Code = 88;
                result.Text = "Die Stammdaten dieser Person können nicht verändert werden.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == id).FirstOrDefault();
            if (person != null)
            {
                tblUSER user = person.tblUSER.FirstOrDefault();
                if (user != null)
                {
                    var totp = user.tblUSER_TOTP.FirstOrDefault();
                    if (totp != null)
                    {
                        // An empty token with an existing confirmed secret only switches the
                        // Required flag: code 5, and the requested value is kept. With no
                        // confirmed secret, an empty token falls through to the time and token
                        // checks.
                        if (String.IsNullOrEmpty(token) && !String.IsNullOrEmpty(totp.Secret))
                        {
                            result.Code = 5;
                            result.Text = "Die geänderte Einstellung wurde gespeichert";
                        }
                        else if (totp.CreatedTemp < DateTime.Now.AddSeconds(-60))
                        {
                            // Example: CreatedTemp 10:00:00 and a request at 10:01:01 gives a
                            // limit of 10:00:01, so the setup is too old; Required is reset to the
                            // stored value so nothing changes.
                            result.Code = 2;
                            result.Text = "Sie müssen die TOTP Einrichtung in 60 Sekunden abgeschlossen haben.";
                            required = totp.Required;
                        }
                        else
                        {
                            // The token is checked against the pending SecretTemp, not the
                            // confirmed Secret.
                            Totp totpToCheck = new Totp(totp.SecretTemp, "timeCard");

                            // Tokens for three times 30 seconds apart around now are accepted, so
                            // a code from the step just before or after the current one still
                            // matches.
                            var tokenM = totpToCheck.At(DateTime.Now.ToUniversalTime().AddSeconds(-30));
                            var tokenCurrent = totpToCheck.At(DateTime.Now.ToUniversalTime());
                            var tokenP = totpToCheck.At(DateTime.Now.ToUniversalTime().AddSeconds(30));

                            if (token == tokenM || token == tokenCurrent || token == tokenP)
                            {
                                result.Code = 0;
                                result.Text = "TOTP Einrichtung wurde erfolgreich abgeschlossen.";

                                // On success the pending secret becomes the confirmed one, with
                                // its confirmation time and the token used.
                                totp.Secret = totp.SecretTemp;
                                totp.Created = DateTime.Now;
                                totp.LastToken = token;
                            }
                            else
                            {
                                result.Code = 1;
                                result.Text = "TOTP Token für Bestätigung ist fehlerhaft.";
                                required = totp.Required; // keine Änderung am TOTP-Status zulassen, bis er korrekt bestätigt wird
                            }
                        }

                        // Required is written in every branch that found a TOTP row; for codes 1
                        // and 2 it was first reset to the stored value, so only codes 0 and 5
                        // change it.
                        totp.Required = required;
                    }
                }
            }
            // The save runs for every outcome except the early returns for codes 3 and 88; the
            // result and an error text are passed to DbHelper.SaveChanges.
            DbHelper.SaveChanges(timecardDB, result, "Fehler bei Bestätigung des TOTP Codes", true);
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [HttpGet]
        [Filter.TcUserAuthorizationFilter(Function = Security.Function.PersonalData, Operations = Security.Operation.View)]
        public ActionResult ExpectedToken(int id)
        {
            // Code 1 with text "-" is returned when the person is missing, not permitted, the
            // caller lacks the edit right, or no confirmed secret exists.
            ErrorResultView result = new ErrorResultView() { Code = 1, Text = "-" };
            var Webclient = System.Web.HttpContext.Current.Session["Webclient"] as Webclient;
            bool viewPersonalData = Webclient.IsFunctionAllowed(Security.Function.PersonalData, Security.Operation.View);
            bool editPersonalData = Webclient.IsFunctionAllowed(Security.Function.PersonalData, Security.Operation.Edit);

            var allowedPersonIds = DbHelper.GetAllowedPersons(timecardDB, viewPersonalData, editPersonalData, true);

            tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == id).FirstOrDefault();
            // Unlike the other actions, this one also needs the edit right, not only view.
            if (person != null && editPersonalData && allowedPersonIds.Contains(id))
            {
                tblUSER user = person.tblUSER.FirstOrDefault();
                if (user != null)
                {
                    var totp = user.tblUSER_TOTP.FirstOrDefault();
                    if (totp != null && !String.IsNullOrEmpty(totp.Secret))
                    {
                        Totp actualTotp = new Totp(totp.Secret, "timeCard");
                        // The token comes from the confirmed Secret at the current UTC time, so it
                        // matches what the person's app shows now.
                        result.Text = actualTotp.At(DateTime.Now.ToUniversalTime());
                        result.Code = 0;
                    }
                }
            }

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [Filter.TcUserAuthorizationFilter(Function = Security.Function.PersonalData, Operations = Security.Operation.View)]
        [HttpGet]
        public ActionResult GetPersons(DataSourceLoadOptions loadOptions)
        {
            List<TotpPersonView> persons = new List<TotpPersonView>();
            var Webclient = System.Web.HttpContext.Current.Session["Webclient"] as Webclient;
            bool viewPersonalData = Webclient.IsFunctionAllowed(Security.Function.PersonalData, Security.Operation.View);
            bool editPersonalData = Webclient.IsFunctionAllowed(Security.Function.PersonalData, Security.Operation.Edit);

            var allowedPersonIds = DbHelper.GetAllowedPersons(timecardDB, viewPersonalData, editPersonalData, true);

            // Deleted and hidden persons are excluded in the query, sorted by surname then first
            // name; the permission filter is then applied row by row in memory.
            foreach (var person in timecardDB.tblPERSON.Where(t => !t.Deleted && !t.Hidden).OrderBy(t => t.Surname).ThenBy(t => t.Firstname))
            {
                if (allowedPersonIds.Contains(person.Id))
                {
                    // The department is looked up as of today.
                    DbHelper.GetDepartment(timecardDB, person.Id, DateTime.Today, out string department);
                    var personView = new TotpPersonView()
                    {
                        Id = person.Id,
                        PersonNo = person.PersonalNo.GetValueOrDefault(),
                        PersonNoString = DbHelper.GetPersonalNoString(timecardDB, person.Id),
                        Firstname = person.Firstname,
                        Lastname = person.Surname,
                        Name = person.Surname + ", " + person.Firstname,
                        Department = department,
                        State = 0,
                        TotpState = 0
                    };

                    var employee = person.tblEMPLOYEE.FirstOrDefault();
                    if (employee != null)
                    {
                        if (employee.DateOfTermination.HasValue)
                        {
                            // State becomes 1 only when the termination date is before today; a
                            // termination today or later keeps state 0.
                            if (employee.DateOfTermination.Value < DateTime.Today)
                            {
                                personView.State = 1;
                            }
                        }
                    }

                    var user = person.tblUSER.FirstOrDefault();
                    if (user != null)
                    {
                        var totp = user.tblUSER_TOTP.FirstOrDefault();
                        if (totp != null && !String.IsNullOrEmpty(totp.Secret))
                        {
                            // TotpState is 0 without a confirmed secret, 1 for a confirmed but
                            // optional code and 2 for a confirmed, required one.
                            personView.TotpState = totp.Required ? 2 : 1;
                        }
                        // Persons without a user account are left out of the list, since they
                        // cannot have a TOTP row.
                        persons.Add(personView);
                    }
                }
            }
            // DataSourceLoader applies the grid's load options, such as paging, sorting and
            // filtering, to the in-memory list before it is serialized.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(persons, loadOptions)), "application/json");
        }
        #endregion
    }
    #endregion
}
