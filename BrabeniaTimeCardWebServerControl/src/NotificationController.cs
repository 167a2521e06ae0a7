/*
 * Serves the notification pages of an ASP.NET MVC web application: configuring notification
 * events, and a manager view of generated notifications. Index and Get load the configuration page
 * and its data. This covers the selectable groups and persons, and for each event type from 1 to
 * MaxNotifications its enabled flag, duration, restriction groups, per-language texts and
 * recipients. Update writes the edited settings back with a single save. NotificationManager
 * renders the list page, GetNotifications and GetNotificationDetails return its JSON data, and
 * AddComment appends a history entry, may confirm the notification and then calls the database
 * mail procedure. The manager methods all work on the timecardDB context and limit results to the
 * persons that DbHelper.GetAllowedPersons returns for the FUNCTION02 and FUNCTION05 rights of the
 * session's Webclient.
 */
namespace Brabenia.TimeCard.WebServer.Controllers
{
    using Newtonsoft.Json;
    using Brabenia.TimeCard.EntityFramework;
    using Brabenia.TimeCard.Notification;
    using Brabenia.TimeCard.WebServer.Data.Models;
    using Brabenia.TimeCard.WebServer.Filter;
    using Brabenia.TimeCard.WebServer.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Mvc;
    //------------------------------------------------------------------------------
    /// <summary>
    /// NotificationController
    /// </summary>
    //------------------------------------------------------------------------------
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class NotificationController : TcDbController
    {
        #region const
        //------------------------------------------------------------------------------
        private const int MaxNotifications = 23;
        //------------------------------------------------------------------------------
        #endregion const

        // GET: Notification
        #region Index
        //-------------------------------------------------------------------
        /// <summary>
        /// Display the Index view
        /// </summary>
        /// <returns></returns>
        //-------------------------------------------------------------------
        [TcUserAuthorizationFilter(Function = Security.Function.NOTIFICATION, Operations = (Security.Operation.READ | Security.Operation.CREATE | Security.Operation.MODIFY | Security.Operation.DELETE))]
        public ActionResult Index()
        {
            ViewBag.PageName = Notification.NotificationManager;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            var model = new NotificationModel();
            // Only groups that are active, not deleted and not generated are offered for
            // selection, each flattened to id, name and department flag.
            model.Groups = timecardDB.tblGROUP.Where(t => t.Active && !t.Deleted && !t.Generated).Select(g => new GroupDepartmentView()
            {
                Id = g.Id,
                IsDepartment = g.Department,
                Name = g.Name
            }).ToArray();

            List<PersonView> personList = new List<PersonView>();
            // Persons are read in surname order, then first-name order, and the array sent to the
            // view keeps that order; hidden and deleted persons and ids of 1 or less are excluded.
            foreach (var t in timecardDB.tblPERSON.Where(t => !t.Hidden && !t.Deleted && (t.Id > 1)).OrderBy(t => t.Surname).ThenBy(t => t.Firstname))
            {
                // Only persons with at least one mail entry of address type 1 are listed; Update
                // resolves person recipients to that same address type.
                if (t.tblEMAIL.Where(t => t.eMailAddressType == 1).Any())
                {
                    var department = string.Empty;
                    // The department name is looked up for today's date.
                    int personDepartId = DbHelper.GetDepartment(timecardDB, t.Id, DateTime.Today, out department);
                    // The view is built before the termination check; State, Roles and IsEmployee
                    // are fixed defaults here.
                    var personView = new PersonView
                    {
                        Id = t.Id,
                        PersonNo = t.PersonalNo.GetValueOrDefault(),
                        PersonNoString = DbHelper.GetPersonalNoString(timecardDB, t.Id),
                        Firstname = t.Firstname,
                        Lastname = t.Surname,
                        Name = t.Surname + ", " + t.Firstname,
                        Department = department,
                        State = 0,
                        Roles = 0,
                        IsEmployee = false
                    };
                    // Only the first employee record is checked. A termination date before today
                    // drops the person, while no date or a date of today or later keeps them; for
                    // example, terminated yesterday means skipped, and terminated today means
                    // still listed.
                    var employee = t.tblEMPLOYEE.FirstOrDefault();
                    if (employee is not null)
                    {
                        if (employee.DateOfTermination.HasValue)
                        {
                            if (employee.DateOfTermination.Value < DateTime.Today)
                            {
                                // Person nicht mehr anzeigen
                                continue;
                            }
                        }
                    }
                    personList.Add(personView);
                }
            }

            model.Persons = personList.ToArray();

            return View(model);
        }
        //-------------------------------------------------------------------
        #endregion Index

        #region Get
        //-------------------------------------------------------------------
        /// <summary>
        /// Get all notification view data
        /// </summary>
        /// <returns></returns>
        //-------------------------------------------------------------------
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.NOTIFICATION, Operations = (Security.Operation.READ))]
        public ActionResult Get()
        {
            var model = new NotificationView();
            var eventList = new List<NotificationEventView>();

            // One entry is built for every event type from 1 to MaxNotifications whether or not a
            // database row exists, so the client receives 23 entries in event-type order.
            for (int eventId = 1; eventId <= MaxNotifications; eventId++)
            {
                // These are the defaults for an event type without a row: disabled, duration 0,
                // and null texts, mails and restriction groups.
                var ne = new NotificationEventView
                {
                    EventId = eventId,
                    Enabled = false,
                    Duration = 0
                };

                // Event rows are matched by their eType, not by primary key; if several share an
                // eType, only the first one returned is used.
                var event_ = timecardDB.tblNOTIFICATION_EVENT.Where(t => t.eType == eventId).FirstOrDefault();
                if (event_ is not null)
                {
                    ne.Enabled = event_.Enabled;
                    // A null IntValue is reported as duration 0, and restriction groups are sent
                    // as group ids only.
                    ne.Duration = event_.IntValue ?? 0;
                    ne.RestrictionGroups = event_.tblGROUP.Select(t => t.Id).ToArray();

                    // Fill language text arrays
                    ne.TextsDE = new string[7];
                    ne.TextsEN = new string[7];

                    // Array slots 0 to 6 correspond to database text types 1 to 7.
                    for (int type = 0; type < 7; type++)
                    {
                        // If no text row matches, DefaultIfEmpty turns the result into an empty
                        // string.
                        var textDe = event_.tblNOTIFICATION_TEXT.Where(t => t.refEvent == event_.Id && t.eType == (type + 1) && t.Language == "DE").Select(t => t.Text).DefaultIfEmpty(string.Empty).FirstOrDefault();
                        var textEn = event_.tblNOTIFICATION_TEXT.Where(t => t.refEvent == event_.Id && t.eType == (type + 1) && t.Language == "EN").Select(t => t.Text).DefaultIfEmpty(string.Empty).FirstOrDefault();

                        // Slots 0 and 1 are taken as stored, while slots 2 to 6 fall back to slot
                        // 1 when empty. For example, if type 4 has no DE text, TextsDE[3] gets the
                        // type 2 DE text; slot 1 is filled before the loop reaches slot 2, so the
                        // fallback always sees it.
                        if (type < 2)
                        {
                            ne.TextsDE[type] = textDe;
                            ne.TextsEN[type] = textEn;
                        }
                        else
                        {
                            ne.TextsDE[type] = (string.IsNullOrEmpty(textDe) ? ne.TextsDE[1] : textDe);
                            ne.TextsEN[type] = (string.IsNullOrEmpty(textEn) ? ne.TextsEN[1] : textEn);
                        }
                    }

                    // Fill mails
                    var mails = new List<NotificationMailView>();
                    // Each recipient row becomes a mail view; refPerson 0 stands for a free
                    // address without a person, and a null address is sent as an empty string.
                    foreach (var e in event_.ltblNOTIFICATION_EMAIL)
                    {
                        var notificationEmail = new NotificationMailView
                        {
                            refPerson = e.refPerson ?? 0,
                            EMail = (string.IsNullOrEmpty(e.EMail) ? string.Empty : e.EMail)
                        };

                        mails.Add(notificationEmail);
                    }
                    ne.EMails = mails.ToArray();
                }

                eventList.Add(ne);
            }

            model.Notification = eventList.ToArray();

            // The model is serialized with Newtonsoft and returned as raw JSON content.
            return Content(JsonConvert.SerializeObject(model), "application/json");
        }
        //-------------------------------------------------------------------
        #endregion Get

        #region Update
        //-------------------------------------------------------------------
        /// <summary>
        /// Update notification settings
        /// </summary>
        /// <returns></returns>
        //-------------------------------------------------------------------
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Security.Function.NOTIFICATION, Operations = (Security.Operation.MODIFY))]
        public ActionResult Update(NotificationView notifications)
        {
            var result = new ErrorResultView();
            result.Code = 0;
            result.Text = "Die Konfiguration der Benachrichtigungen wurde geändert.";

            // Each posted entry is applied to the event row with the same eType, and entries whose
            // eType has no row are skipped, so Update never creates event rows. All edits are only
            // tracked in the context until the single save after the loop.
            for (int idx = 0; idx < notifications.Notification.Count(); idx++)
            {
                var nev = notifications.Notification[idx];
                var ne = timecardDB.tblNOTIFICATION_EVENT.Where(t => t.eType == nev.EventId).FirstOrDefault();
                if (ne is not null)
                {
                    ne.Enabled = nev.Enabled;

                    // Is enabled?
                    if (ne.Enabled == false)
                    {
                        // Disabling an event marks all of its generated notifications for
                        // deletion; enabling an event deletes nothing.
                        var nos = timecardDB.tblNOTIFICATION.Where(t => t.refEvent == ne.Id).ToList();
                        foreach (var no in nos)
                        {
                            // Rows are removed by setting their entry state to Deleted, which
                            // takes effect at the save.
                            timecardDB.Entry(no).State = System.Data.Entity.EntityState.Deleted;
                        }
                    }

                    // Values
                    if ((ne.eType == 4) || (ne.eType == 5) || (ne.eType == 16) || (ne.eType == 17) || (ne.eType == MaxNotifications))
                    {
                        // Only event types 4, 5, 16, 17 and MaxNotifications (23) keep the posted
                        // duration; every other type has IntValue cleared to null, which Get then
                        // reports as 0.
                        ne.IntValue = nev.Duration;
                    }
                    else
                    {
                        ne.IntValue = null;
                    }

                    // Remove all mail entries
                    var emails = ne.ltblNOTIFICATION_EMAIL.ToList();
                    // All stored recipient rows are marked deleted and rebuilt from the posted
                    // list, so the posted list replaces the stored one; a null or empty list
                    // leaves the event without recipients.
                    foreach (var e in emails)
                        timecardDB.Entry(e).State = System.Data.Entity.EntityState.Deleted;

                    // Restore mail entries 
                    if ((nev.EMails is not null) && nev.EMails.Any())
                    {
                        foreach (var mailView in nev.EMails)
                        {
                            // A positive refPerson selects a person recipient. The address is read
                            // from that person's type 1 mail entry, not from the posted text, and
                            // the recipient is dropped if the person has no such entry.
                            if (mailView.refPerson > 0)
                            {
                                var emailPerson = timecardDB.tblEMAIL.Where(t => (t.refPerson == mailView.refPerson && t.eMailAddressType == 1)).FirstOrDefault();
                                if (emailPerson is not null)
                                {
                                    var email = new ltblNOTIFICATION_EMAIL
                                    {
                                        refEvent = ne.Id,
                                        refPerson = mailView.refPerson,
                                        EMail = emailPerson.Email
                                    };
                                    // The new row is added to the context set with refEvent set
                                    // directly to the event id.
                                    timecardDB.ltblNOTIFICATION_EMAIL.Add(email);
                                }
                            }
                            else
                            {
                                // Otherwise the posted address is stored trimmed as a free
                                // recipient; a null or empty address is skipped.
                                if (!string.IsNullOrEmpty(mailView.EMail))
                                {
                                    var email = new ltblNOTIFICATION_EMAIL
                                    {
                                        refEvent = ne.Id,
                                        refPerson = null,
                                        EMail = mailView.EMail.Trim()
                                    };
                                    timecardDB.ltblNOTIFICATION_EMAIL.Add(email);
                                }
                            }
                        }
                    }

                    // Remove all group entries
                    var grups = ne.tblGROUP.ToList();
                    // Linked groups missing from the posted list are unlinked, and a null list
                    // unlinks all of them; groups still in the list stay linked untouched.
                    foreach (var grup in grups)
                    {
                        if ((nev.RestrictionGroups is null) || (!nev.RestrictionGroups.Contains(grup.Id)))
                        {
                            ne.tblGROUP.Remove(grup);
                        }
                    }

                    // Restore group entries
                    if (nev.RestrictionGroups is not null)
                    {
                        // Posted group ids that are not yet linked are added if the group exists;
                        // unknown ids are ignored, and ids already linked are not added twice.
                        foreach (var groupId in nev.RestrictionGroups)
                        {
                            if (!ne.tblGROUP.Where(t => t.Id == groupId).Any())
                            {
                                var group = timecardDB.tblGROUP.Where(t => t.Id == groupId).FirstOrDefault();
                                if (group is not null)
                                {
                                    ne.tblGROUP.Add(group);
                                }
                            }
                        }
                    }

                    // Restore language texts
                    for (int type = 1; type <= 7; type++)
                    {
                        // For each text type 1 to 7 and each language, the existing text row is
                        // updated or a new one is created, so each processed event ends up with
                        // fourteen text rows. The posted TextsDE and TextsEN arrays are read at
                        // index type - 1, so each must hold at least seven entries.
                        var textDe = ne.tblNOTIFICATION_TEXT.Where(t => t.eType == type && t.Language == "DE").FirstOrDefault();
                        if (textDe is null)
                        {
                            textDe = new tblNOTIFICATION_TEXT
                            {
                                refEvent = ne.Id,
                                eType = type,
                                Language = "DE"
                            };
                            ne.tblNOTIFICATION_TEXT.Add(textDe);
                        }
                        // If the client sends back slots 2 to 6 as Get filled them, the text
                        // copied from slot 1 is stored as that type's own text.
                        textDe.Text = nev.TextsDE[type - 1];

                        var textEn = ne.tblNOTIFICATION_TEXT.Where(t => t.eType == type && t.Language == "EN").FirstOrDefault();
                        if (textEn is null)
                        {
                            textEn = new tblNOTIFICATION_TEXT
                            {
                                refEvent = ne.Id,
                                eType = type,
                                Language = "EN"
                            };
                            ne.tblNOTIFICATION_TEXT.Add(textEn);
                        }
                        textEn.Text = nev.TextsEN[type - 1];
                    }
                }
            }

            // A single save stores the deletions, additions and edits of all events together; the
            // result object and the error text are passed to DbHelper.SaveChanges.
            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Ändern der Konfiguration der Benachrichtigungen");

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }
        //-------------------------------------------------------------------
        #endregion Update

        #region NotificationManager
        //-------------------------------------------------------------------
        /// <summary>
        /// Display the NotificationManager view
        /// </summary>
        /// <param name="id">The Notification Id</param>
        /// <returns></returns>
        //-------------------------------------------------------------------
        [TcUserAuthorizationFilter(Function = Security.Function.NOTIFICATION_MANAGER, Operations = (Security.Operation.READ))]
        public ActionResult NotificationManager(int? id)
        {
            // The Webclient stored in session under "Webclient" supplies the rights checks.
            var webClient = HttpContext.Session["Webclient"] as Webclient;
            // The comment and confirm options follow the CREATE and MODIFY rights; AddComment
            // checks MODIFY again before it confirms.
            ViewBag.CanComment = webClient.IsFunctionAllowed(Security.Function.NOTIFICATION_MANAGER, Security.Operation.CREATE);
            ViewBag.CanConfirm = webClient.IsFunctionAllowed(Security.Function.NOTIFICATION_MANAGER, Security.Operation.MODIFY);

            ViewBag.PageName = Notification.DisplayName;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            // A missing or non-positive id reaches the view as -1; GetNotifications likewise
            // treats any id of 0 or less as "all notifications".
            if (id is not null && (id.Value > 0))
            {
                ViewBag.Id = id.Value;
            }
            else
            {
                ViewBag.Id = -1;
            }

            return View();
        }
        //-------------------------------------------------------------------
        #endregion NotificationManager

        #region GetNotifications
        //-------------------------------------------------------------------
        /// <summary>
        /// Get all notifications since the given first day
        /// </summary>
        /// <returns></returns>
        //-------------------------------------------------------------------
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.NOTIFICATION_MANAGER, Operations = (Security.Operation.READ))]
        public ActionResult GetNotifications(int id, DateTime firstDay)
        {
            bool allowTimesheetManager = false;
            bool allowPersonnelFile = false;

            var webClient = HttpContext.Session["Webclient"] as Webclient;
            // The FUNCTION02 and FUNCTION05 rights select which persons DbHelper.GetAllowedPersons
            // returns, and only notifications of those persons are sent.
            allowTimesheetManager = webClient.IsFunctionAllowed(Security.Function.NOTIFICATION_MANAGER, Security.Operation.FUNCTION02);
            allowPersonnelFile = webClient.IsFunctionAllowed(Security.Function.NOTIFICATION_MANAGER, Security.Operation.FUNCTION05);

            // get the ids of all persons you can manage Notifications
            var PersonIds = DbHelper.GetAllowedPersons(timecardDB, allowTimesheetManager, allowPersonnelFile, true);

            // List of NotificationView Object
            var notificationResults = new List<NotificationGeneratedView>();

            // Notifications with a balance date on or after the first day (time part dropped) are
            // read newest event time first, and the output keeps that order. The property pattern
            // here only binds the query to a name.
            if (timecardDB.tblNOTIFICATION.Where(t => (t.BalanceDate >= firstDay.Date)).OrderByDescending(t => t.EventTime) is { } enumerableResult)
            {
                foreach (var notification in enumerableResult)
                {
                    // An id of 0 or less returns all matching notifications; a positive id returns
                    // at most that one, and only if its balance date also falls in range.
                    if ((id <= 0) || (id == notification.Id))
                    {
                        // The person is looked up per notification; notifications whose person row
                        // is gone, or whose person is not in the allowed set, are left out.
                        var person = timecardDB.tblPERSON.Where(t => (t.Id == notification.refPerson)).FirstOrDefault();
                        if (person is not null)
                        {
                            // shows rows where the user is allowed to see
                            if (PersonIds.Contains(person.Id))
                            {
                                var department = string.Empty;
                                // The department is resolved for today's date, not for the balance
                                // date.
                                DbHelper.GetDepartment(timecardDB, person.Id, DateTime.Today, out department);
                                // Confirmed is sent as 1 or 0, and PersonNameSort puts the surname
                                // first for sorting while PersonName puts the first name first.
                                var notificationResult = new NotificationGeneratedView
                                {
                                    Id = notification.Id,
                                    EventTime = notification.EventTime,
                                    BalanceDate = notification.BalanceDate,
                                    Confirmed = notification.Confirmed ? 1 : 0,
                                    PersonId = person.Id,
                                    PersonName = person.Firstname + " " + person.Surname,
                                    PersonNameSort = person.Surname + " " + person.Firstname,
                                    Department = department,
                                    Text = DbHelper.GetNotificationText((Brabenia.TimeCard.EntityFramework.TIMECARDEntities)timecardDB, notification, false)
                                };
                                notificationResults.Add(notificationResult);
                            }
                        }
                    }
                }
            }

            return Content(JsonConvert.SerializeObject(notificationResults), "application/json");
        }
        //-------------------------------------------------------------------
        #endregion GetNotifications

        #region GetNotificationDetails
        //-------------------------------------------------------------------
        /// <summary>
        /// Get all notification comments
        /// </summary>
        /// <returns></returns>
        //-------------------------------------------------------------------
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.NOTIFICATION_MANAGER, Operations = (Security.Operation.READ))]
        public ActionResult GetNotificationDetails(int id)
        {
            bool allowTimesheetManager = false;
            bool allowPersonnelFile = false;

            var webClient = HttpContext.Session["Webclient"] as Webclient;
            allowTimesheetManager = webClient.IsFunctionAllowed(Security.Function.NOTIFICATION_MANAGER, Security.Operation.FUNCTION02);
            allowPersonnelFile = webClient.IsFunctionAllowed(Security.Function.NOTIFICATION_MANAGER, Security.Operation.FUNCTION05);
            var PersonIds = DbHelper.GetAllowedPersons(timecardDB, allowTimesheetManager, allowPersonnelFile, true);

            var comments = new List<NotificationCommentView>();
            // An unknown notification, or one whose person is outside the allowed set, yields
            // Confirmed false and an empty comment array, just like a notification without
            // comments.
            var notificaitonDetailsResult = new NotificationDetailsView
            {
                Id = id,
                Confirmed = false,
                Comments = null
            };

            var notification = timecardDB.tblNOTIFICATION.Where(t => t.Id == id).FirstOrDefault();
            if ((notification is not null) && PersonIds.Contains(notification.refPerson))
            {
                notificaitonDetailsResult.Confirmed = notification.Confirmed;
                // History entries are returned oldest first.
                foreach (var h in notification.ltblNOTIFICATION_HISTORY.OrderBy(t => t.ActionTime))
                {
                    // Entries without an author person get this fixed label instead of a name.
                    var name = "Gelöschte Person";
                    if (h.refPerson.HasValue)
                    {
                        name = DbHelper.GetPersonName(timecardDB, h.refPerson.Value);
                    }

                    var commentData = new NotificationCommentView
                    {
                        ActionTime = h.ActionTime,
                        Text = h.Comment,
                        Name = name
                    };
                    comments.Add(commentData);
                }
            }
            notificaitonDetailsResult.Comments = comments.ToArray();

            return Content(JsonConvert.SerializeObject(notificaitonDetailsResult), "application/json");
        }
        //-------------------------------------------------------------------
        #endregion GetNotificationDetails

        #region AddComment
        //-------------------------------------------------------------------
        /// <summary>
        /// Add a comment and can confirm the notification
        /// </summary>
        /// <returns></returns>
        //-------------------------------------------------------------------
        [HttpPost]
        [ValidateAntiForgeryToken]
        [TcUserAuthorizationFilter(Function = Security.Function.NOTIFICATION_MANAGER, Operations = (Security.Operation.READ | Security.Operation.CREATE))]
        public ActionResult AddComment(int id, string comment, bool confirmed)
        {
            // Result codes are 0 for success, 10 when the notification is not found and 11 when
            // its person is not allowed; in both error cases nothing is saved and no mails are
            // sent.
            var result = new ErrorResultView();
            result.Code = 0;
            result.Text = "Es wurde ein neuer Kommentar zu der Benachrichtigung hinzugefügt.";

            bool allowTimesheetManager = false;
            bool allowPersonnelFile = false;
            var webClient = HttpContext.Session["Webclient"] as Webclient;
            allowTimesheetManager = webClient.IsFunctionAllowed(Security.Function.NOTIFICATION_MANAGER, Security.Operation.FUNCTION02);
            allowPersonnelFile = webClient.IsFunctionAllowed(Security.Function.NOTIFICATION_MANAGER, Security.Operation.FUNCTION05);

            // get the ids of all persons you can manage notifications
            var allowedPersonsIds = DbHelper.GetAllowedPersons(timecardDB, allowTimesheetManager, allowPersonnelFile, true);

            // find the notification to comment
            var notification = timecardDB.tblNOTIFICATION.Where(t => t.Id == id).FirstOrDefault();

            // can to comment?
            if (notification is null)
            {
                result.Code = 10;
                result.Text = "Die zu kommentierende Benachrichtigung wurde nicht gefunden.";
            }
            else if (!allowedPersonsIds.Contains(notification.refPerson))
            {
                result.Code = 11;
                result.Text = "Sie sind nicht berechtigt Benachrichtigungen dieser Person zu kommentieren.";
            }
            else
            {
                // add new comment/history entry
                var history = new ltblNOTIFICATION_HISTORY
                {
                    Comment = comment,
                    ActionTime = DateTime.Now,
                    refPerson = DbHelper.GetCurrentPersonId(timecardDB),
                };
                // The author is the current person and the time is the server's local time. After
                // this, Notified is reset, the changes are saved, and only then is
                // uspSendNotifications called, so the database procedure works on the stored
                // comment.
                notification.ltblNOTIFICATION_HISTORY.Add(history);

                // can and want to confirm?
                if (webClient.IsFunctionAllowed(Security.Function.NOTIFICATION_MANAGER, Security.Operation.MODIFY) && confirmed)
                {
                    notification.Confirmed = true;
                }

                // mark to notify loop inside db
                notification.Notified = false;

                // save data and return result
                DbHelper.SaveChanges(timecardDB, result, "Fehler beim Hinzufügen eines Kommentars");

                // call database function to send emails
                timecardDB.uspSendNotifications();
            }

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }
        //-------------------------------------------------------------------
        #endregion AddComment
    }
}
