/*
 * Serves a card management page and its JSON endpoints for access keys, each call checking the
 * card rights held by the Webclient object in the session. Index only fills the view with flags;
 * GetCards builds an in-memory list that the DevExtreme loader then filters and pages. Add,
 * Update, Delete and GetDetails look up one key and check its person against the allowed-person
 * list before acting. Add, Update and Delete answer with an ErrorResultView whose Code is 0 on
 * success and a small number per failed check, serialized with Newtonsoft.Json as the response
 * body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;

using Newtonsoft.Json;

using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Data.Models;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class CardManagementController : TcDbController
    {
        [TcUserAuthorizationFilter(Function = Function.ACCESS_CONTROL_CARDS, Operations = Operation.READ)]
        public ActionResult Index()
        {
            // The flags set below only steer which buttons the view offers; each POST action
            // carries its own authorization attribute.
            ViewBag.PageName = "Ausweisverwaltung";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
            ViewBag.IsInsertAllowed = webclient.IsFunctionAllowed(Function.ACCESS_CONTROL_CARDS, Operation.INSERT);
            ViewBag.IsUpdateAllowed = webclient.IsFunctionAllowed(Function.ACCESS_CONTROL_CARDS, Operation.UPDATE);
            ViewBag.IsDeleteAllowed = webclient.IsFunctionAllowed(Function.ACCESS_CONTROL_CARDS, Operation.DELETE);

            ViewBag.HasZuKo = webclient.IsFunctionAllowed(Function.ACCESS_CONTROL, Operation.UPDATE);

            return View();
        }

        [TcUserAuthorizationFilter(Function = Function.ACCESS_CONTROL_CARDS, Operations = Operation.READ)]
        [HttpGet]
        public ActionResult GetCards(DataSourceLoadOptions loadOptions)
        {
            Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
            // READ_FROM_ALL and READ_FROM_PUBLIC together decide which person ids DbHelper
            // returns, and every action in this controller builds the same list this way.
            bool canReadFromAll = webclient.IsFunctionAllowed(Function.ACCESS_CONTROL_CARDS, Operation.READ_FROM_ALL);
            bool canReadFromPublic = webclient.IsFunctionAllowed(Function.ACCESS_CONTROL_CARDS, Operation.READ_FROM_PUBLIC);

            List<int> allowedPersonIds = DbHelper.GetAllowedPersons(timecardDB, canReadFromAll, canReadFromPublic, true);

            List<CardView> cards = new List<CardView>();

            // Loads every access key untracked and filters afterwards in memory, so the person
            // list is searched once per key.
            foreach (tblACCESS_KEY card in timecardDB.tblACCESS_KEY.AsNoTracking())
            {
                if (allowedPersonIds.Contains(card.refPerson))
                {
                    CardView cardView = new CardView()
                    {
                        Id = card.Id,
                        Key = card.AccessKey,
                        Description = card.Name,
                        PersonId = card.refPerson,
                        Type = card.eType,
                        State = card.State,
                        Deleted = card.Deleted,
                        ValidFrom = card.ValidFrom,
                        ValidTo = card.ValidTo,
                        Name = GetName(card.tblPERSON),
                    };

                    cards.Add(cardView);
                }
            }

            // Persons with an employee or access control record but no key at all get a
            // placeholder row, so they still appear in the grid and can get a first card.
            foreach (tblPERSON person in timecardDB.tblPERSON)
            {
                if (person.tblEMPLOYEE.Any() || person.tblAC_PERSON.Any())
                {
                    // Any() also counts keys whose Deleted flag is set, so a person whose only key
                    // is flagged deleted gets no placeholder row.
                    if (!person.tblACCESS_KEY.Any() && allowedPersonIds.Contains(person.Id))
                    {
                        // A placeholder is marked by Id -1, Type -1 and State -1 with both dates
                        // at DateTime.MinValue.
                        CardView cardView = new CardView()
                        {
                            Id = -1,
                            Key = "kein Ausweis",
                            Description = string.Empty,
                            PersonId = person.Id,
                            Type = -1,
                            State = -1,
                            Deleted = false,
                            ValidFrom = DateTime.MinValue,
                            ValidTo = DateTime.MinValue,
                            Name = GetName(person),
                        };

                        cards.Add(cardView);
                    }
                }
            }

            // Sorting, filtering and paging requested by the grid are applied here to the finished
            // list rather than in the database.
            var result = DataSourceLoader.Load(cards, loadOptions);

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.ACCESS_CONTROL_CARDS, Operations = Operation.INSERT)]
        [HttpPost]
        public ActionResult Add(CardView card)
        {
            ErrorResultView result = new ErrorResultView()
            {
                Code = 0,
                Text = "Der neue Ausweis wurde hinzugefügt.",
            };

            // Int32.TryParse accepts surrounding whitespace and a sign, so " +42 " parses to 42;
            // empty or non-numeric input ends here with code 10.
            if (!Int32.TryParse(card.Key, out int iKey))
            {
                result.Text = "Der Schlüssel muss angegeben werden.";
                result.Code = 10;
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // Zero and negative numbers are refused with code 13.
            if (iKey <= 0)
            {
                result.Text = "Die Ausweisnummer muss numerisch sein, größer als Null und darf keine führenden Nullen aufweisen.";
                result.Code = 13;
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // The duplicate check compares against the normalized number, so input "007" is
            // checked and later stored as "7".
            if (timecardDB.tblACCESS_KEY.Where(t => t.AccessKey == iKey.ToString()).Any())
            {
                result.Text = "Der Schlüssel wurde bereits vergeben.";
                result.Code = 11;
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            tblPERSON tPerson = timecardDB.tblPERSON.Where(t => t.Id == card.PersonId).FirstOrDefault();

            // A person found by id that lies outside the allowed list stops the request with code
            // 14, before any name lookup.
            if (tPerson != null && !IsCardPersonAllowed(tPerson.Id))
            {
                result.Text = "Sie haben nicht das Recht Ausweise dieser Person anzulegen.";
                result.Code = 14;
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // The name lookup runs only when no person with that id exists. It uses the
            // badge rights to decide which persons it searches.
            if (tPerson == null && !string.IsNullOrEmpty(card.Name))
            {
                Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
                bool canReadFromAll = webclient.IsFunctionAllowed(Function.ACCESS_CONTROL_CARDS, Operation.READ_FROM_ALL);
                bool canReadFromPublic = webclient.IsFunctionAllowed(Function.ACCESS_CONTROL_CARDS, Operation.READ_FROM_PUBLIC);

                List<int> allowedPersonIds = DbHelper.GetAllowedPersons(timecardDB, canReadFromAll, canReadFromPublic, true);

                // Each allowed id costs one query, and a later match overwrites an earlier one, so
                // if two persons share the formatted name the last in the list wins.
                foreach (int id in allowedPersonIds)
                {
                    tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == id).FirstOrDefault();

                    // The typed name must equal GetName's format exactly after trimming, for
                    // example "Muster, Max".
                    if (person != null && card.Name.Trim() == GetName(person))
                    {
                        tPerson = person;
                    }
                }
            }

            // Code 12 covers both an unknown id with no name and a name that matched no allowed
            // person.
            if (tPerson == null)
            {
                result.Text = "Person wurde nicht gefunden welcher der neue Ausweis zugeordnet werden soll.";
                result.Code = 12;
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // New keys always get type 1 and start not deleted; state and validity dates come from
            // the client.
            tblACCESS_KEY tAccessKey = new tblACCESS_KEY()
            {
                refPerson = tPerson.Id,
                eType = 1,
                AccessKey = iKey.ToString(),
                Name = card.Description,
                State = card.State,
                ValidFrom = card.ValidFrom,
                ValidTo = card.ValidTo,
                Deleted = false,
            };

            timecardDB.tblACCESS_KEY.Add(tAccessKey);

            // DbHelper.SaveChanges receives the result object and the error text to report if
            // saving fails.
            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Hinzufügen des neuen Ausweis", true);
            // Id is read after saving, when a key generated by the store would be filled in, so
            // the client can address the new row.
            result.Id = tAccessKey.Id;

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.ACCESS_CONTROL_CARDS, Operations = Operation.UPDATE)]
        [HttpPost]
        public ActionResult Update(CardView card)
        {
            ErrorResultView result = new ErrorResultView()
            {
                Code = 0,
                Text = "Der Ausweis wurde geändert.",
            };

            // A missing key yields code 10, so a row removed in another session is reported rather
            // than recreated.
            tblACCESS_KEY tAccessKey = timecardDB.tblACCESS_KEY.Where(t => t.Id == card.Id).FirstOrDefault();

            if (tAccessKey == null)
            {
                result.Text = "Der zu ändernde Schlüssel existiert nicht mehr.";
                result.Code = 10;
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // A key without a loaded person skips the rights check entirely.
            tblPERSON person = tAccessKey.tblPERSON;
            if (person != null)
            {
                Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
                // These are the badge rights, the same that Delete and GetDetails check.
                bool canReadFromAll = webclient.IsFunctionAllowed(Function.ACCESS_CONTROL_CARDS, Operation.READ_FROM_ALL);
                bool canReadFromPublic = webclient.IsFunctionAllowed(Function.ACCESS_CONTROL_CARDS, Operation.READ_FROM_PUBLIC);

                List<int> allowedPersonIds = DbHelper.GetAllowedPersons(timecardDB, canReadFromAll, canReadFromPublic, true);

               if (!allowedPersonIds.Contains(person.Id))
               {
                    result.Text = "Sie haben nicht das Recht Ausweise dieser Person zu ändern.";
                    result.Code = 11;
                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }
            }

            // Only the dates, description and state can change; the number, type, owner and
            // Deleted flag stay as stored.
            tAccessKey.ValidFrom = card.ValidFrom;
            tAccessKey.ValidTo = card.ValidTo;
            tAccessKey.Name = card.Description;
            tAccessKey.State = card.State;

            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Ändern des Ausweis", true);
            result.Id = tAccessKey.Id;

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.ACCESS_CONTROL_CARDS, Operations = Operation.DELETE)]
        [HttpPost]
        public ActionResult Delete(int id)
        {
            ErrorResultView result = new ErrorResultView()
            {
                Code = 0,
                Text = "Der Ausweis wurde gelöscht.",
            };

            // Unlike GetCards this query is tracked, which the state change below relies on.
            tblACCESS_KEY tAccessKey = timecardDB.tblACCESS_KEY.Where(t => t.Id == id).FirstOrDefault();

            if (tAccessKey == null)
            {
                result.Text = "Der zu löschende Schlüssel existiert nicht mehr.";
                result.Code = 10;
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // Rights failures return code 11, the same code Update uses.
            if (!IsCardPersonAllowed(tAccessKey.refPerson))
            {
                result.Text = "Sie haben nicht das Recht Ausweise dieser Person zu löschen.";
                result.Code = 11;
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // The row is removed from the table; the Deleted column is not used for this.
            timecardDB.Entry(tAccessKey).State = System.Data.Entity.EntityState.Deleted;

            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Hinzufügen des neuen Ausweis", true);

            // The requested id is echoed back so the client can drop the row from its grid.
            result.Id = id;

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.ACCESS_CONTROL_CARDS, Operations = Operation.READ)]
        [HttpGet]
        public ActionResult GetDetails(int id)
        {
            // An unknown id and a key the user may not see both return this empty CardView with
            // default values and no error code.
            CardView cardView = new CardView();
            tblACCESS_KEY tAccessKey = timecardDB.tblACCESS_KEY.Where(t => t.Id == id).FirstOrDefault();
            if (tAccessKey != null && IsCardPersonAllowed(tAccessKey.refPerson))
            {
                cardView.Id = tAccessKey.Id;
                cardView.PersonId = tAccessKey.refPerson;
                cardView.Key = tAccessKey.AccessKey;
                cardView.Type = tAccessKey.eType;
                cardView.Description = tAccessKey.Name;
                cardView.ValidFrom = tAccessKey.ValidFrom;
                cardView.ValidTo = tAccessKey.ValidTo;
                cardView.State = tAccessKey.State;
                cardView.Deleted = tAccessKey.Deleted;
                cardView.Name = GetName(tAccessKey.tblPERSON);
            }

            return Content(JsonConvert.SerializeObject(cardView), "application/json");
        }

        /// <summary>
        /// Builds the allowed-person list afresh from the session rights on each call, so a rights
        /// change takes effect on the next request.
        /// </summary>
        private bool IsCardPersonAllowed(int personId)
        {
            Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
            bool canReadFromAll = webclient.IsFunctionAllowed(Function.ACCESS_CONTROL_CARDS, Operation.READ_FROM_ALL);
            bool canReadFromPublic = webclient.IsFunctionAllowed(Function.ACCESS_CONTROL_CARDS, Operation.READ_FROM_PUBLIC);

            return DbHelper.GetAllowedPersons(timecardDB, canReadFromAll, canReadFromPublic, true).Contains(personId);
        }

        /// <summary>
        /// Formats "Prefix Surname, Title Firstname"; for example prefix "van", surname "Berg",
        /// title "Dr." and first name "Anna" give "van Berg, Dr. Anna". Add compares typed names
        /// against this exact text.
        /// </summary>
        private string GetName(tblPERSON person)
        {
            string name = person.Surname + ", ";
            if (!string.IsNullOrEmpty(person.NamePrefix))
            {
                name = person.NamePrefix + " " + person.Surname + ", ";
            }

            if (string.IsNullOrEmpty(person.Title))
            {
                name += person.Firstname;
            }
            else
            {
                name += person.Title + " " + person.Firstname;
            }

            // Trim only removes outer spaces, so a person with surname "Berg" and no first name or
            // title comes out as "Berg," with the comma kept.
            return name.Trim();
        }
    }
}
