/*
 * Serves the work-operation screen and the JSON endpoints behind it: lists for grids and lookups,
 * a details view, a number-uniqueness check, deletion, and a combined insert-or-update. The list
 * endpoints first load plain view rows from the database into memory. They then hand them to
 * DevExtreme's DataSourceLoader, which applies the client's filtering, sorting and paging from the
 * load options. The project-specific lists share one helper that checks the session user's booking
 * permission and always puts a placeholder "no activity" entry (Id -1) in first position. Every
 * result is serialized with Newtonsoft.Json and returned as raw JSON content. Write actions report
 * their outcome through an ErrorResultView, where Code 0 means success.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.SSVD.Commons.Infrastructure.Data;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Class-level attributes apply authorization and performance filtering to every action; some
    /// actions add a finer per-function permission filter on top.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class WorkOperationsController : TcDbController
    {
        [TcUserAuthorizationFilter(Function = Function.WorkOperations, Operations = Security.Operation.READ, Order = 0)]
        public ActionResult Index()
        {
            // The page title and the current person's name are read by the view.
            ViewBag.PageName = "Tätigkeiten";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            // The session Webclient holds the user's permissions; the three flags let the view
            // show or hide the insert, edit and delete controls.
            Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
            ViewBag.IsInsertAllowed = webclient.IsFunctionAllowed(Function.WorkOperations, Operation.INSERT);
            ViewBag.IsUpdateAllowed = webclient.IsFunctionAllowed(Function.WorkOperations, Operation.UPDATE);
            ViewBag.IsDeleteAllowed = webclient.IsFunctionAllowed(Function.WorkOperations, Operation.DELETE);

            return View();
        }

        [TcUserAuthorizationFilter(Function = Function.WorkOperations, Operations = Security.Operation.READ, Order = 0)]
        [HttpGet]
        public ActionResult GetWorkOperations(DataSourceLoadOptions loadOptions)
        {
            // AsNoTracking because the rows are only read; ToList materializes every work
            // operation, so DataSourceLoader filters and pages in memory.
            List<WorkOperationView> workOperations = (from t in timecardDB.tblWORK_OPERATIONS.AsNoTracking()
                                                      select new WorkOperationView
                                                      {
                                                          Id = t.Id,
                                                          Name = t.Name,
                                                          Number = t.Number,
                                                          IsActive = t.Active,
                                                      }).ToList();

            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(workOperations, loadOptions)), "application/json");
        }

        [HttpGet]
        public ActionResult GetActiveWorkOperations(DataSourceLoadOptions loadOptions)
        {
            // Same projection as GetWorkOperations, restricted to active rows, so IsActive is
            // constant true.
            List<WorkOperationView> workOperations = (from t in timecardDB.tblWORK_OPERATIONS.AsNoTracking().Where(t => t.Active)
                                                      select new WorkOperationView
                                                      {
                                                          Id = t.Id,
                                                          Name = t.Name,
                                                          Number = t.Number,
                                                          IsActive = true
                                                      }).ToList();

            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(workOperations, loadOptions)), "application/json");
        }

        [HttpGet]
        public ActionResult GetWorkOperationsForProject(DataSourceLoadOptions loadOptions, int? projectId)
        {
            // Delegates to the shared helper, which already applies the permission check and adds
            // the placeholder entry.
            List<WorkOperationView> workOperations = GetWorkOperationsForProjectIntern(loadOptions, projectId);

            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(workOperations, loadOptions)), "application/json");
        }
        /// <summary>
        /// Returns an empty list when the user lacks read permission for project bookings. With no
        /// matching project it returns only the placeholder. Otherwise it returns the allowed
        /// active work operations for that project, sorted by Number, with the placeholder in
        /// front.
        /// </summary>
        private List<WorkOperationView> GetWorkOperationsForProjectIntern(DataSourceLoadOptions loadOptions, int? projectId)
        {
            Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
            // The permission checked here is booking for projects, not the work-operation function
            // itself, because these lists feed booking screens.
            if (!webclient.IsFunctionAllowed(Function.BookingForProjects, Operation.READ))
            {
                return new List<WorkOperationView>();
            }
            else
            {
                // A null projectId, or an Id with no row, both give a null project and lead to the
                // placeholder-only list.
                tblPROJECT project = timecardDB.tblPROJECT.AsNoTracking().Where(t => t.Id == projectId).FirstOrDefault();
                if(project == null)
                {
                    // The placeholder with Id -1 lets the client select "no activity" explicitly.
                    List<WorkOperationView> allWorkoperation = new List<WorkOperationView>();
                    allWorkoperation.Insert(0, new WorkOperationView
                    {
                        Id = -1,
                        IsActive = true,
                        Name = "Keine Tätigkeit",
                        Number = 0
                    });
  
                    return allWorkoperation;
                }
                else
                {
                    // The allowed set depends on the current person, the calling subsystem (app or
                    // web client, chosen by IsApp) and the current time, all passed to the
                    // database function.
                    int currentEmployee = DbHelper.GetCurrentPersonId(timecardDB);
                    List<WorkOperationView> validWorkoperations = (from t in timecardDB.fctGetAllowedWorkoperationsForSingleProject(currentEmployee, (int)(IsApp ? AccessSubsystem.App : AccessSubsystem.Webclient), DateTime.Now, projectId).Where(t => t.Active).OrderBy(t => t.Number)
                                                                   select new WorkOperationView
                                                                   {
                                                                       // The function result exposes a nullable Id; null is
                                                                       // mapped to 0.
                                                                       Id = t.Id ?? 0,
                                                                       Name = t.Name,
                                                                       Number = t.Number,
                                                                       IsActive = t.Active
                                                                   }).ToList();

                    // Inserting at index 0 keeps the placeholder ahead of the Number-sorted
                    // entries.
                    validWorkoperations.Insert(0, new WorkOperationView
                    {
                        Id = -1,
                        IsActive = true,
                        Name = "Keine Tätigkeit",
                        Number = 0
                    });

                    return validWorkoperations;
                }
            }
        }

        /// <summary>
        /// Builds a two-field list for lookups whose display text joins number and name, e.g.
        /// Number 42 and Name "Painting" become "42 | Painting".
        /// </summary>
        public ActionResult GetWorkOperationsForProjectView(DataSourceLoadOptions loadOptions, int? projectId)
        {
            // The extra OrderBy is stable, so the placeholder (Number 0) stays first unless other
            // entries have a negative Number.
            List<SimpleListView> workOperations = GetWorkOperationsForProjectIntern(loadOptions, projectId).OrderBy(t => t.Number).Select(t => new SimpleListView { Id = t.Id, Name = t.Number.ToString() + " | " + t.Name }).ToList();
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(workOperations, loadOptions)), "application/json");
        }


        [TcUserAuthorizationFilter(Function = Function.WorkOperations, Operations = Security.Operation.READ, Order = 0)]
        [HttpGet]
        public ActionResult GetWorkOperationDetails(int Id)
        {
            // Defaults returned when Id matches no work operation, so the client gets an empty
            // form for a new entry, with Id -1 and no subsystem allowed.
            WorkOperationDetailsView workOperationDetailsView = new WorkOperationDetailsView
            {
                Id = -1,
                Name = string.Empty,
                Description = string.Empty,
                IsActive = true,
                IsUsed = false,
                RestrictedDepartments = new int[0],
                RestrictedGroups = new int[0],
                BrowserAllowed = false,
                TerminalAllowed = false,
                AppAllowed =false
            };

            tblWORK_OPERATIONS workOperation = timecardDB.tblWORK_OPERATIONS.AsNoTracking().Where(t => t.Id == Id).FirstOrDefault();
            if (workOperation != null)
            {
                // Number is only set here; for an unknown Id it keeps the view's default.
                workOperationDetailsView.Id = Id;
                workOperationDetailsView.Name = workOperation.Name;
                workOperationDetailsView.Number = workOperation.Number;
                // A null Description keeps the empty-string default, so the client never receives
                // null.
                if(workOperation.Description != null)
                {
                    workOperationDetailsView.Description = workOperation.Description;
                }
                workOperationDetailsView.IsActive = workOperation.Active;
                // IsUsed is true once any booking or project references this work operation.
                workOperationDetailsView.IsUsed = workOperation.tblPROJECT_BOOKING.Any() || workOperation.tblPROJECT.Any();
            }

            List<int> restrictedGroups = new List<int>();
            List<int> restrictedDepartments = new List<int>();

            // Linked groups are split by their Department flag into department and plain group Id
            // arrays; an unknown work operation yields two empty arrays.
            if (workOperation != null && workOperation.tblGROUP != null)
            {
                foreach (var group in workOperation.tblGROUP)
                {
                    if (group.Department)
                    {
                        restrictedDepartments.Add(group.Id);
                    }
                    else
                    {
                        restrictedGroups.Add(group.Id);
                    }
                }
            }

            workOperationDetailsView.RestrictedGroups = restrictedGroups.ToArray();
            workOperationDetailsView.RestrictedDepartments = restrictedDepartments.ToArray();

            // All three subsystem flags start false, so an operation without subsystem rows is
            // reported as allowed nowhere.
            workOperationDetailsView.TerminalAllowed = false;
            workOperationDetailsView.BrowserAllowed = false;
            workOperationDetailsView.AppAllowed = false;

            // Each flag is true only if a link row exists for that specific subsystem; e.g. rows
            // for Webclient and App give BrowserAllowed and AppAllowed true and TerminalAllowed
            // false.
            if (timecardDB.lltblWORKOPERATION_SUBSYSTEMS.Where(t => t.refWorkoperation == Id).Any())
            {
                workOperationDetailsView.BrowserAllowed = timecardDB.lltblWORKOPERATION_SUBSYSTEMS.Where(t => t.refWorkoperation == Id && t.eSubSystem == (int)AccessSubsystem.Webclient).Any();
                workOperationDetailsView.TerminalAllowed = timecardDB.lltblWORKOPERATION_SUBSYSTEMS.Where(t => t.refWorkoperation == Id && t.eSubSystem == (int)AccessSubsystem.Terminal).Any();
                workOperationDetailsView.AppAllowed = timecardDB.lltblWORKOPERATION_SUBSYSTEMS.Where(t => t.refWorkoperation == Id && t.eSubSystem == (int)AccessSubsystem.App).Any();
            }

            
            List<FreeFieldEntryView> freeFields = new List<FreeFieldEntryView>();
            // Only active free fields with type code 6 are listed, in their OrderNo sequence. Each
            // gets an entry even if this work operation has no stored value.
            foreach (tblFREE_FIELD freeField in timecardDB.tblFREE_FIELD.AsNoTracking().Where(t => t.eType == 6 && t.Active).OrderBy(t => t.OrderNo))
            {
                FreeFieldEntryView freeFieldEntryView = new FreeFieldEntryView
                {
                    Id = -1,
                    FreeFieldId = freeField.Id,
                    DataType = freeField.eDataType,
                    Name = freeField.Name,
                    Lookup = freeField.Lookup,
                    Value = string.Empty
                };

                if (workOperation != null)
                {
                    // One query per free field looks up the stored value. Without a match the
                    // entry keeps Id -1 and an empty value, which Update later treats as a new
                    // row.
                    tblFREEFIELD_WORKOPERATION freeFieldEntry = timecardDB.tblFREEFIELD_WORKOPERATION.AsNoTracking().Where(t => t.refFreeField == freeField.Id && t.refWorkOperation == workOperation.Id).FirstOrDefault();

                    if (freeFieldEntry != null)
                    {
                        freeFieldEntryView.Id = freeFieldEntry.Id;
                        freeFieldEntryView.Value = freeFieldEntry.Value;
                    }
                }

                freeFields.Add(freeFieldEntryView);
            }
            workOperationDetailsView.FreeFields = freeFields.ToArray();

            return Content(JsonConvert.SerializeObject(workOperationDetailsView), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.WorkOperations, Operations = Security.Operation.READ, Order = 0)]
        [HttpGet]
        [ValidateInput(false)]
        public ActionResult CheckNumber(int Id, int? number)
        {
            // Code 0 means the number is free; Code 11 is a missing number and Code 1 a number
            // used elsewhere.
            ErrorResultView errorResultView = new ErrorResultView
            {
                Code = 0,
                Text = "Die Nummer wird noch nicht verwendet."
            };

            if(!number.HasValue)
            {
                errorResultView.Code = 11;
                errorResultView.Text = "Die Tätigkeitsnummer ist ungültig (Muss zwischen 0 und 1000000000 liegen).";
                return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
            }

            // The row with the given Id is excluded, so re-checking an existing operation's own
            // number passes. Example: Id 5 checks number 120 while Id 7 already has 120, giving
            // Code 1.
            if (timecardDB.tblWORK_OPERATIONS.Count(a => a.Number == number.Value && a.Id != Id) != 0)
            {
                errorResultView.Code = 1;
                errorResultView.Text = "Die Tätigkeitsnummer wurde bereits vergeben.";
            }

            return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.WorkOperations, Operations = Security.Operation.DELETE, Order = 0)]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(int Id)
        {
            ErrorResultView errorResultView = new ErrorResultView
            {
                Code = 0,
                Text = "Die ausgewählte Tatigkeit wurde gelöscht."
            };

            // Find checks entities already tracked by the context before querying the database.
            tblWORK_OPERATIONS workOperation = timecardDB.tblWORK_OPERATIONS.Find(Id);

            if (workOperation == null)
            {
                errorResultView.Code = 1;
                errorResultView.Text = "Zu löschende Tätigkeit existiert nicht mehr.";
            }
            else
            {
                // Marking the entry Deleted queues the removal. DbHelper.SaveChanges performs it
                // and writes any failure into errorResultView under the given message.
                timecardDB.Entry(workOperation).State = System.Data.Entity.EntityState.Deleted;
                DbHelper.SaveChanges(timecardDB, errorResultView, "Fehler beim Löschen der Tätigkeit", true);
            }

            return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.WorkOperations, Operations = Security.Operation.INSERT | Security.Operation.UPDATE, Order = 0)]
        [HttpPost]
        public ActionResult Update(WorkOperationDetailsView workOperationDetails)
        {
            ErrorResultView errorResultView = new ErrorResultView
            {
                Code = 0,
                Text = "Die ausgewählte Tätigkeit wurde geändert."
            };

            // An Id that matches no row, such as the -1 from an empty details form, switches this
            // action to insert mode. A new entity is added to the context and the success text is
            // changed accordingly.
            tblWORK_OPERATIONS workOperation = timecardDB.tblWORK_OPERATIONS.Find(workOperationDetails.Id);
            if (workOperation == null)
            {
                workOperation = new tblWORK_OPERATIONS();

                timecardDB.tblWORK_OPERATIONS.Add(workOperation);
                errorResultView.Text = "Die neue Tätigkeit wurde hinzugefügt.";
            }

            // Validation runs in order: name present, name at most 150 characters, number unique,
            // description at most 200 characters. The first failure returns its code (11 to 14)
            // without saving.
            if (string.IsNullOrEmpty(workOperationDetails.Name))
            {
                errorResultView.Code = 11;
                errorResultView.Text = "Die Bezeichnung der Tätigkeit fehlt.";
                return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
            }

            if (workOperationDetails.Name.Length > 150)
            {
                errorResultView.Code = 12;
                errorResultView.Text = "Die Bezeichnung der Tätigkeit darf höchstens 150 Zeichen lang sein.";
                return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
            }

            workOperation.Name = workOperationDetails.Name;

            // The uniqueness rule matches CheckNumber: other rows with the same Number count, the
            // edited row itself does not.
            if (timecardDB.tblWORK_OPERATIONS.Count(a => a.Number == workOperationDetails.Number && a.Id != workOperationDetails.Id) != 0)
            {
                errorResultView.Code = 13;
                errorResultView.Text = "Die Tätigkeitsnummer wurde bereits vergeben.";
                return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
            }

            workOperation.Number = workOperationDetails.Number;

            // An empty or null description is stored as null rather than as an empty string.
            if (!(workOperationDetails.Description is null) && workOperationDetails.Description.Length > 0)
            {
                if (workOperationDetails.Description.Length > 200)
                {
                    errorResultView.Code = 14;
                    errorResultView.Text = "Die Beschreibung der Tätigkeit darf höchstens 200 Zeichen lang sein.";
                    return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
                }

                workOperation.Description = workOperationDetails.Description;
            }
            else
            {
                workOperation.Description = null;
            }

            workOperation.Active = workOperationDetails.IsActive;

            // The group links are copied with ToList before removal, since removing from a
            // collection while enumerating it throws. Afterwards the links are rebuilt from the
            // submitted Ids.
            foreach (var group in workOperation.tblGROUP.ToList())
            {
                workOperation.tblGROUP.Remove(group);
            }

            if (workOperationDetails.RestrictedDepartments != null)
            {
                foreach (var groupId in workOperationDetails.RestrictedDepartments)
                {
                    // Departments and plain groups go into the same group collection; Ids with no
                    // matching row are skipped.
                    tblGROUP department = timecardDB.tblGROUP.Where(t => t.Id == groupId).FirstOrDefault();
                    if (department != null)
                    {
                        workOperation.tblGROUP.Add(department);
                    }
                }
            }

            if (workOperationDetails.RestrictedGroups != null)
            {
                foreach (var groupId in workOperationDetails.RestrictedGroups)
                {
                    tblGROUP group = timecardDB.tblGROUP.Where(t => t.Id == groupId).FirstOrDefault();
                    if (group != null)
                    {
                        workOperation.tblGROUP.Add(group);
                    }
                }
            }

            // All existing subsystem links for the submitted Id are queued for removal and then
            // recreated from the three flags. An Id with no rows removes nothing.
            timecardDB.lltblWORKOPERATION_SUBSYSTEMS.RemoveRange(timecardDB.lltblWORKOPERATION_SUBSYSTEMS.Where(t => t.refWorkoperation == workOperationDetails.Id));

            if (workOperationDetails.BrowserAllowed || workOperationDetails.TerminalAllowed || workOperationDetails.AppAllowed)
            {
                // Saves first so that a newly added work operation has its stored Id before the
                // link rows copy workOperation.Id into refWorkoperation. This save also applies
                // the pending removals and field changes.
                DbHelper.SaveChanges(timecardDB, errorResultView, "Fehler beim Einfügen oder Ändern des Projekts", true);

                if (workOperationDetails.AppAllowed)
                {
                    lltblWORKOPERATION_SUBSYSTEMS newAppSubsystem = new lltblWORKOPERATION_SUBSYSTEMS
                    {
                        refWorkoperation = workOperation.Id,
                        eSubSystem = (int)AccessSubsystem.App,
                    };
                    timecardDB.lltblWORKOPERATION_SUBSYSTEMS.Add(newAppSubsystem);
                }

                if (workOperationDetails.BrowserAllowed)
                {
                    lltblWORKOPERATION_SUBSYSTEMS newBrowserSubsystem = new lltblWORKOPERATION_SUBSYSTEMS
                    {
                        refWorkoperation = workOperation.Id,
                        eSubSystem = (int)AccessSubsystem.Webclient,
                    };
                    timecardDB.lltblWORKOPERATION_SUBSYSTEMS.Add(newBrowserSubsystem);
                }

                if (workOperationDetails.TerminalAllowed)
                {
                    lltblWORKOPERATION_SUBSYSTEMS newTerminalSubsystem = new lltblWORKOPERATION_SUBSYSTEMS
                    {
                        refWorkoperation = workOperation.Id,
                        eSubSystem = (int)AccessSubsystem.Terminal
                    };
                    timecardDB.lltblWORKOPERATION_SUBSYSTEMS.Add(newTerminalSubsystem);
                }
            }

            // Free-field values are upserted by FreeFieldId against this operation's existing
            // entries. A null submitted value is stored as an empty string.
            if (workOperationDetails.FreeFields != null)
            {
                for (int i = 0; i < workOperationDetails.FreeFields.Length; ++i)
                {
                    tblFREEFIELD_WORKOPERATION existingFreeField = workOperation.tblFREEFIELD_WORKOPERATION.Where(t => t.refFreeField == workOperationDetails.FreeFields[i].FreeFieldId).FirstOrDefault();

                    if (existingFreeField != null)
                    {
                        existingFreeField.Value = workOperationDetails.FreeFields[i].Value ?? string.Empty;
                    }
                    else
                    {
                        tblFREEFIELD_WORKOPERATION newFreeField = new tblFREEFIELD_WORKOPERATION
                        {
                            refFreeField = workOperationDetails.FreeFields[i].FreeFieldId,
                            Value = workOperationDetails.FreeFields[i].Value ?? string.Empty
                        };

                        workOperation.tblFREEFIELD_WORKOPERATION.Add(newFreeField);
                    }
                }
            }

            // Commits everything still pending; on failure the error goes into errorResultView.
            DbHelper.SaveChanges(timecardDB, errorResultView, "Fehler beim Einfügen oder Ändern der Tätigkeit", true);
            // Returning the Id lets the client learn the key of a newly inserted work operation.
            errorResultView.Id = workOperation.Id;

            return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
        }
    }
}
