/*
 * Serves the project administration screen and the project pickers. The read endpoints turn
 * tblPROJECT rows, or the result of fctGetAllowedProjects, into ProjectView lists. DevExtreme's
 * DataSourceLoader then filters, sorts and pages these lists before they are sent as JSON.
 * GetDetails, CheckToken, CheckNumber, Update and Delete back the edit form. Every action uses the
 * timecardDB context inherited from TcDbController, and the explicit permission checks read the
 * Webclient stored in the session under "Webclient". A project counts as current only when Active
 * is set and its Enddate is missing or later than today.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Data;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Every action inherits these two class attributes. Most actions also carry a
    /// TcUserAuthorizationFilter naming a PROJEKTE operation. The project list endpoints check
    /// rights inside the method instead.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class ProjectsController : TcDbController
    {
        /// <summary>
        /// Renders the project page. The three IsFunctionAllowed calls give the view a separate
        /// flag each for insert, update and delete.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.PROJEKTE, Operations = Operation.READ)]
        public ActionResult Index()
        {
            ViewBag.PageName = "Projekte";
            ViewBag.Name = Data.Models.DbHelper.GetCurrentPersonName(timecardDB);
            Webclient webClient = HttpContext.Session["Webclient"] as Webclient;
            ViewBag.IsInsertAllowed = webClient.IsFunctionAllowed(Function.PROJEKTE, Operation.INSERT);
            ViewBag.IsUpdateAllowed = webClient.IsFunctionAllowed(Function.PROJEKTE, Operation.UPDATE);
            ViewBag.IsDeleteAllowed = webClient.IsFunctionAllowed(Function.PROJEKTE, Operation.DELETE);

            // The settings key is taken from the KeyPrjAutoend column of viewSettingsKeyname, and
            // its BooleanValue is then read from tblSETTINGS. First throws if the view has no
            // rows.
            string keyAutoend = timecardDB.viewSettingsKeyname.Select(t => t.KeyPrjAutoend).First();
            // A missing settings row and a null BooleanValue both fall back to true, so AutoEnd
            // defaults to on.
            ViewBag.AutoEnd = timecardDB.tblSETTINGS.Where(t => t.Key == keyAutoend).Select(t => t.BooleanValue).FirstOrDefault() ?? true;

            return View();
        }
        
        /// <summary>
        /// Lists projects for grids and lookups. Access needs READ on either
        /// TERMINAL_PROJEKTEINGANG or PROJEKTE. With neither, an empty list still goes through
        /// DataSourceLoader, so the client gets a well-formed load result.
        /// </summary>
        [HttpGet]
        public ActionResult GetProjects(DataSourceLoadOptions loadOptions, bool? showInactiveProjects, bool? withEmpty)
        {
            Webclient webClient = HttpContext.Session["Webclient"] as Webclient;
            if (webClient.IsFunctionAllowed(Function.TERMINAL_PROJEKTEINGANG, Operation.READ) == false &&
                webClient.IsFunctionAllowed(Function.PROJEKTE, Operation.READ) == false)
            {
                // No rights: No projects
                List<ProjectView> projectsEmpty = new List<ProjectView>();
                return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(projectsEmpty, loadOptions)), "application/json");
            }
            
            List<ProjectView> projects = new List<ProjectView>();
            // withEmpty adds a pseudo entry with Id -1 and Number 0 ahead of the real projects.
            if (withEmpty.HasValue && withEmpty.Value == true)
            {
                projects.Add(new ProjectView()
                {
                    Id = -1,
                    Name = "Kein Projekt",
                    Token = "Keine Projekt",
                    Number = 0,
                    WorkingTimeDependent = true,
                    IsActive = true
                });
            }

            // AsNoTracking keeps these read-only rows out of the change tracker. Ordering by
            // Number gives the starting order before any sort in loadOptions is applied.
            foreach (tblPROJECT record in timecardDB.tblPROJECT.AsNoTracking().OrderBy(t => t.Number))
            {
                // Only show future or active projects
                bool isActive = record.Active;
                if (isActive == true)
                {
                    if (record.Enddate.HasValue == true)
                    {
                        // An Enddate equal to today already counts as ended; only a later date
                        // keeps the project current. Rows with Active false never reach this
                        // check.
                        if (record.Enddate.Value <= DateTime.Today)
                        {
                            isActive = false;
                        }
                    }
                }

                // With showInactiveProjects set to true, ended and deactivated projects are listed
                // as well.
                if ((isActive == true) ||
                    (showInactiveProjects.HasValue == true && showInactiveProjects.Value == true))
                {
                    // IsActive copies the stored Active flag, not the computed isActive. A project
                    // past its end date therefore still reports IsActive true when it is shown.
                    projects.Add(new ProjectView()
                    {
                        Id = record.Id,
                        Name = record.Name,
                        Token = record.Token,
                        Number = record.Number.GetValueOrDefault(),
                        WorkingTimeDependent = record.WorkingTimeDependent,
                        IsActive = record.Active
                    });
                }
            }

            // DataSourceLoader.Load applies the client's filter, sort, paging and grouping options
            // to the in-memory list.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(projects, loadOptions)), "application/json");
        }
        
        /// <summary>
        /// Returns the result of GetProjectsPersonIntern wrapped as a DevExtreme load result.
        /// </summary>
        [HttpGet]
        public ActionResult GetProjectsPerson(DataSourceLoadOptions loadOptions, int personId, string day, bool? withEmpty)
        {
            List<ProjectView> projects = GetProjectsPersonIntern(loadOptions, personId, day, withEmpty);
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(projects, loadOptions)), "application/json");
        }

        /// <summary>
        /// Builds the list of projects a given person may book on a given day. GetProjectsPerson
        /// and GetProjectsPersonView both call it and then shape the result.
        /// </summary>
        [HttpGet]
        public List<ProjectView> GetProjectsPersonIntern(DataSourceLoadOptions loadOptions, int personId, string day, bool? withEmpty)
        {
            Webclient webClient = HttpContext.Session["Webclient"] as Webclient;
            if (webClient.IsFunctionAllowed(Function.TERMINAL_PROJEKTEINGANG, Operation.READ) == false &&
                webClient.IsFunctionAllowed(Function.PROJEKTE, Operation.READ) == false)
            {
                // No right, no projects
                List<ProjectView> projectsEmpty = new List<ProjectView>();
                // Without rights, withEmpty still yields the single no-project entry, so a picker
                // keeps that choice even when no real project is visible.
                if (withEmpty.HasValue == true && withEmpty.Value == true)
                {
                    // Add entry for "without project"
                    projectsEmpty.Add(new ProjectView()
                    {
                        Id = -1,
                        Name = "Kein Projekt",
                        Token = "Keine Projekt",
                        Number = 0,
                        WorkingTimeDependent = true,
                        IsActive = true
                    });
                }

                return projectsEmpty;
            }

            List<ProjectView> projects = new List<ProjectView>();

            // A personId of zero or below returns an empty list when the rights check passes. In
            // that case even the no-project entry is left out.
            if (personId > 0)
            {
                DateTime selectedDay = DateTime.Today;
                // A null or empty day means today. Any other value goes through DateTime.Parse
                // with the current culture.
                if (string.IsNullOrEmpty(day) == false)
                {
                    selectedDay = DateTime.Parse(day);
                }

                if (withEmpty.HasValue == true && withEmpty.Value == true)
                {
                    // This no-project entry uses the token "-", while the entries built elsewhere
                    // in this file use a text token.
                    projects.Add(new ProjectView()
                    {
                        Id = -1,
                        Name = "Kein Projekt",
                        Token = "-",
                        Number = 0,
                        WorkingTimeDependent = true,
                        IsActive = true
                    });
                }

                // Alle verfügbaren Projekte
                int subsystem = (IsApp == true ? 6 : 3);
                // The subsystem argument is 6 for app callers and 3 otherwise. These are the same
                // codes Update writes for AppAllowed and BrowserAllowed. The rows from the
                // database function are materialised with ToList before the loop filters them.
                foreach (fctGetAllowedProjects_Result allowedProject in timecardDB.fctGetAllowedProjects(personId, subsystem, selectedDay).OrderBy(t => t.Number).ToList<fctGetAllowedProjects_Result>())
                {
                    // Only show future or active projects
                    bool isActive = allowedProject.Active.GetValueOrDefault();
                    if (isActive == true)
                    {
                        if (allowedProject.Enddate.HasValue == true)
                        {
                            // The end-date rule is the same as in GetProjects. Unlike there, ended
                            // or inactive projects are never included here.
                            if (allowedProject.Enddate.Value <= DateTime.Today)
                            {
                                isActive = false;
                            }
                        }
                    }

                    if (isActive == true)
                    {
                        projects.Add(new ProjectView()
                        {
                            Id = allowedProject.Id.GetValueOrDefault(),
                            Name = allowedProject.Name,
                            Token = allowedProject.Token,
                            Number = allowedProject.Number.GetValueOrDefault(),
                            WorkingTimeDependent = allowedProject.WorkingTimeDependent.GetValueOrDefault(),
                            IsActive = allowedProject.Active.GetValueOrDefault()
                        });
                    }
                }
            }

            return projects;
        }
        
        /// <summary>
        /// Turns the person's projects into Id/Name pairs whose Name reads "Number | Name"; for
        /// example, 12 and Assembly give "12 | Assembly". The no-project entry shows as "0 | Kein
        /// Projekt" and, with Number 0, sorts ahead of positive numbers.
        /// </summary>
        [HttpGet]
        public ActionResult GetProjectsPersonView(DataSourceLoadOptions loadOptions, int personId, string day, bool? withEmpty)
        {
            List<SimpleListView> list = GetProjectsPersonIntern(loadOptions, personId, day, withEmpty)
                .OrderBy(t => t.Number)
                .Select(t => new SimpleListView()
                {
                    Id = t.Id,
                    Name = t.Number.ToString() + " | " + t.Name
                }).ToList();

            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(list, loadOptions)), "application/json");
        }

        /// <summary>
        /// Returns everything the edit form needs for one project. An Id without a matching row
        /// yields a blank template with Id -1 and a proposed next number, which is how the form
        /// starts a new project.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.PROJEKTE, Operations = Operation.READ)]
        [HttpGet]
        public ActionResult GetDetails(int Id)
        {
            // Default result
            ProjectDetailsView projectDetails = new ProjectDetailsView()
            {
                Id = -1,
                Name = string.Empty,
                Number = 1,
                Token = string.Empty,
                Description = string.Empty,
                Enddate = null,
                IsActive = true,
                WorkOperations = null,
                IsUsed = false,
                RestrictedDepartments = new int[0],
                RestrictedGroups = new int[0],
                BrowserAllowed = false,
                TerminalAllowed = false,
                AppAllowed = false
            };

            tblPROJECT project = timecardDB.tblPROJECT.AsNoTracking().Where(t => t.Id == Id).FirstOrDefault<tblPROJECT>();
            if (project != null)
            {
                projectDetails.Id = Id;
                projectDetails.Name = project.Name;
                projectDetails.Number = project.Number;
                projectDetails.Token = project.Token;
                // A null Description leaves the empty string from the template in place.
                if (project.Description != null)
                {
                    projectDetails.Description = project.Description;
                }
                projectDetails.Enddate = project.Enddate;
                projectDetails.IsActive = project.Active;

                // IsUsed becomes true as soon as any project booking references the project.
                if (project.tblPROJECT_BOOKING.Any<tblPROJECT_BOOKING>() == true)
                {
                    projectDetails.IsUsed = true;
                }

                // Only active work operations are reported. If the client sends this array back
                // unchanged, Update unlinks any inactive operations that are still linked.
                projectDetails.WorkOperations = project.tblWORK_OPERATIONS
                    .Where(t => t.Active == true)
                    .Select(s => s.Id)
                    .ToArray();
            }
            else
            {
                // For a new project, the proposed number is the highest stored Number plus one;
                // for example, 42 becomes 43.
                projectDetails.Number = timecardDB.tblPROJECT.OrderByDescending(t => t.Number).Select(t => t.Number).FirstOrDefault() + 1;
            }

            // Restricted teams
            List<int> groups = new List<int>();
            List<int> departments = new List<int>();
            // Departments and groups are both linked through the tblGROUP collection. The
            // Department flag splits them into the two arrays the form shows, and Update merges
            // them back into one collection.
            if (project != null && project.tblGROUP != null)
            {
                foreach(tblGROUP group in project.tblGROUP)
                {
                    if (group.Department == true)
                    {
                        departments.Add(group.Id);
                    }
                    else
                    {
                        groups.Add(group.Id);
                    }
                }
            }
            
            projectDetails.RestrictedGroups = groups.ToArray();
            projectDetails.RestrictedDepartments = departments.ToArray();

            // Terminal/Browser
            projectDetails.TerminalAllowed = false;
            projectDetails.BrowserAllowed = false;
            projectDetails.AppAllowed = false;
            // Without any subsystem row, all three flags stay false. Otherwise each flag checks
            // for its own code: 3 for browser, 7 for terminal and 6 for app, matching the codes
            // Update writes.
            if (timecardDB.lltblPROJECT_SUBSYSTEMS.Where(t => t.refProject == Id).Any())
            {
                projectDetails.BrowserAllowed = timecardDB.lltblPROJECT_SUBSYSTEMS.Where(t => t.refProject == Id && t.eSubSystem == 3).Any();
                projectDetails.TerminalAllowed = timecardDB.lltblPROJECT_SUBSYSTEMS.Where(t => t.refProject == Id && t.eSubSystem == 7).Any();
                projectDetails.AppAllowed = timecardDB.lltblPROJECT_SUBSYSTEMS.Where(t => t.refProject == Id && t.eSubSystem == 6).Any();
            }

            // FreeFields
            List<FreeFieldEntryView> freeFieldEntries = new List<FreeFieldEntryView>();

            // Produces one entry for each active free field with eType 4, in OrderNo order,
            // whether or not the project has a stored value for it.
            foreach (tblFREE_FIELD freeField in timecardDB.tblFREE_FIELD.AsNoTracking()
                .Where(t => t.eType == 4 && t.Active == true)
                .OrderBy(t => t.OrderNo)
                )
            {
                // Id -1 and an empty Value mark a field that has no stored value for this project.
                FreeFieldEntryView freeFieldEntry = new FreeFieldEntryView()
                {
                    Id = -1,
                    FreeFieldId = freeField.Id,
                    DataType = freeField.eDataType,
                    Name = freeField.Name,
                    Lookup = freeField.Lookup,
                    Value = string.Empty
                };

                if (project != null)
                {
                    // Queried once per free field. When a stored row exists, it supplies its own
                    // Id and Value.
                    tblFREEFIELD_PROJECT freeFieldProject = timecardDB.tblFREEFIELD_PROJECT.AsNoTracking().Where(t => t.refFreeField == freeField.Id && t.refProject == project.Id).FirstOrDefault();
                    if (freeFieldProject != null)
                    {
                        freeFieldEntry.Id = freeFieldProject.Id;
                        freeFieldEntry.Value = freeFieldProject.Value;
                    }
                }

                freeFieldEntries.Add(freeFieldEntry);
            }

            projectDetails.FreeFields = freeFieldEntries.ToArray();
            
            return Content(JsonConvert.SerializeObject(projectDetails), "application/json");
        }

        /// <summary>
        /// Passes the new switch to the stored procedure uspSetProjectAutoEnd. The reply always has
        /// Code 0.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.PROJEKTE, Operations = Operation.UPDATE)]
        public ActionResult SetAutoEnd(bool autoEnd)
        {
            ErrorResultView errorResult = new ErrorResultView()
            {
                Code = 0,
                Text = "Die AutoEnd Einstellung wurde geändert."
            };

            timecardDB.uspSetProjectAutoEnd(autoEnd);

            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        /// <summary>
        /// Checks whether another project already holds this token. ValidateInput(false) turns off
        /// ASP.NET request validation for the token parameter. Excluding the own Id lets a project
        /// keep its unchanged token. With Id -1 from a new form, every match counts.
        /// </summary>
        [HttpGet]
        [ValidateInput(false)]
        [TcUserAuthorizationFilter(Function = Function.PROJEKTE, Operations = Operation.READ)]
        public ActionResult CheckToken(int Id, string token)
        {
            ErrorResultView errorResult = new ErrorResultView()
            {
                Code = 0,
                Text = "Die Nummer wird noch nicht verwendet."
            };

            int count = timecardDB.tblPROJECT
                .Count(a => a.Token == token && a.Id != Id);

            if (count > 0)
            {
                // Code 1 tells the client the token is taken.
                errorResult.Code = 1;
                errorResult.Text = "Die Kennung wurde bereits vergeben.";
            }

            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        /// <summary>
        /// Runs the same check for Number. A missing number, including one the model binder could
        /// not parse into int?, gives Code 11 before any query runs.
        /// </summary>
        [HttpGet]
        [ValidateInput(false)]
        [TcUserAuthorizationFilter(Function = Function.PROJEKTE, Operations = Operation.READ)]
        public ActionResult CheckNumber(int Id, int? number)
        {
            ErrorResultView errorResult = new ErrorResultView()
            {
                Code = 0,
                Text = "Die Nummer wird noch nicht verwendet."
            };

            if (number.HasValue == false)
            {
                errorResult.Code = 11;
                errorResult.Text = "Die Projektnummer ist ungültig (Muss zwischen 0 und 1000000000 liegen).";
                return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }

            int count = timecardDB.tblPROJECT
                .Count(a => a.Number == number.Value && a.Id != Id);

            if (count > 0)
            {
                // Code 1 tells the client the number is taken.
                errorResult.Code = 1;
                errorResult.Text = "Die Projektnummer wurde bereits vergeben.";
            }

            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        /// <summary>
        /// Removes a project by Id. A missing row answers Code 1 without changing anything.
        /// Otherwise the entity is marked Deleted and saved through DbHelper.SaveChanges, which
        /// receives errorResult and a failure text. The response returns errorResult as it stands
        /// afterwards.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.PROJEKTE, Operations = Operation.DELETE)]
        public ActionResult Delete(int Id)
        {
            ErrorResultView errorResult = new ErrorResultView()
            {
                Code = 0,
                Text = "Das ausgewählte Projekt wurde gelöscht."
            };

            tblPROJECT project = timecardDB.tblPROJECT.Find(Id);
            if (project == null)
            {
                errorResult.Code = 1;
                errorResult.Text = "Das zu löschende Projekt existiert nicht mehr.";
                return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }
            else
            {
                timecardDB.Entry(project).State = System.Data.Entity.EntityState.Deleted;
            }

            DbHelper.SaveChanges(timecardDB, errorResult, "Fehler beim Löschen Projekts", true);

            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        /// <summary>
        /// Creates or updates a project from the edit form in one request. The order is: uniqueness
        /// checks, field validation, then links, subsystems and free fields, then a final save. Any
        /// early return leaves the pending changes unsaved.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.PROJEKTE, Operations = Operation.INSERT | Operation.UPDATE)]
        public ActionResult Update(ProjectDetailsView projectDetails)
        {
            ErrorResultView errorResult = new ErrorResultView()
            {
                Code = 0,
                Text = "Das ausgewählte Projekt wurde geändert."
            };

            // Find looks in the tracked context first, then in the database. No row means the form
            // is creating a project.
            tblPROJECT project = timecardDB.tblPROJECT.Find(projectDetails.Id);
            if (project == null)
            {
                // New entry
                bool countExists = timecardDB.tblPROJECT.Where(a => a.Number == projectDetails.Number).Any();
                if (countExists == true)
                {
                    errorResult.Code = 13;
                    errorResult.Text = "Die Projektnummer wurde bereits vergeben.";
                    return Content(JsonConvert.SerializeObject(errorResult), "application/json");
                }

                countExists = timecardDB.tblPROJECT.Where(a => a.Token == projectDetails.Token).Any();
                if (countExists == true)
                {
                    errorResult.Code = 14;
                    errorResult.Text = "Die Projektkennung wurde bereits vergeben.";
                    return Content(JsonConvert.SerializeObject(errorResult), "application/json");
                }

                // Name starts as a placeholder that the validated name replaces below.
                // WorkingTimeDependent is set to true for new projects.
                project = new tblPROJECT()
                { 
                    Create = DateTime.Now,
                    Name = "init",
                    WorkingTimeDependent = true
                };
                timecardDB.tblPROJECT.Add(project);

                errorResult.Text = "Das neue Projekt wurde hinzugefügt.";
            }
            else
            {
                // Existing entry
                bool countExists = timecardDB.tblPROJECT.Where(a => a.Number == projectDetails.Number && a.Id != projectDetails.Id).Any();
                if (countExists == true)
                {
                    errorResult.Code = 13;
                    errorResult.Text = "Die Projektnummer wurde bereits vergeben.";
                    return Content(JsonConvert.SerializeObject(errorResult), "application/json");
                }

                countExists = timecardDB.tblPROJECT.Where(a => a.Token == projectDetails.Token && a.Id != projectDetails.Id).Any();
                if (countExists == true)
                {
                    errorResult.Code = 14;
                    errorResult.Text = "Die Projektkennung wurde bereits vergeben.";
                    return Content(JsonConvert.SerializeObject(errorResult), "application/json");
                }
            }
            
            project.Number = projectDetails.Number;
            project.Token = projectDetails.Token;

            // Number and Token are already assigned, but a failed check returns before any save,
            // so nothing reaches the database. Name must be 1 to 150 characters: Code 11 when it
            // is empty, Code 12 when it is too long.
            if (string.IsNullOrEmpty(projectDetails.Name) == true)
            {
                errorResult.Code = 11;
                errorResult.Text = "Die Bezeichnung des Projekts fehlt.";
                return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }
            else if (projectDetails.Name.Length > 150)
            {
                errorResult.Code = 12;
                errorResult.Text = "Die Bezeichnung des Projekts darf höchstens 150 Zeichen lang sein.";
                return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }

            project.Name = projectDetails.Name;

            // An empty or null Description is stored as null. A non-empty one may have at most 200
            // characters, otherwise Code 15 is returned.
            if (projectDetails.Description != null && projectDetails.Description.Length > 0)
            {
                if (projectDetails.Description.Length > 200)
                {
                    errorResult.Code = 15;
                    errorResult.Text = "Die Beschreibung des Projekts darf höchstens 200 Zeichen lang sein.";
                    return Content(JsonConvert.SerializeObject(errorResult), "application/json");
                }

                project.Description = projectDetails.Description;
            }
            else
            {
                project.Description = null;
            }

            project.Active = projectDetails.IsActive;
            project.Enddate = projectDetails.Enddate;

            // WorkOperations is the full wanted set. Ids not yet linked are added if the operation
            // exists, unknown ids are skipped, and linked ids missing from the array are unlinked.
            // For example, with 1 and 2 linked and 2 and 3 sent, 3 is added and 1 removed. A null
            // array unlinks all.
            if (projectDetails.WorkOperations != null)
            {
                // Add/Remove work operations
                List<int> workOperationIds = project.tblWORK_OPERATIONS
                    .Select(t => t.Id)
                    .ToList<int>();
                
                foreach (int operationId in projectDetails.WorkOperations)
                {
                    if (workOperationIds.Contains(operationId) == false)
                    {
                        tblWORK_OPERATIONS workOperation = timecardDB.tblWORK_OPERATIONS.Find(operationId);
                        if (workOperation != null)
                        {
                            project.tblWORK_OPERATIONS.Add(workOperation);
                        }
                    }
                }

                foreach (int id in workOperationIds)
                {
                    if (projectDetails.WorkOperations.Contains(id) == false)
                    {
                        project.tblWORK_OPERATIONS.Remove(timecardDB.tblWORK_OPERATIONS.Find(id));
                    }
                }
            }
            else
            {
                // Remove all work operations
                project.tblWORK_OPERATIONS.Clear();
            }

            // Delete all restricted teams
            foreach(tblGROUP group in project.tblGROUP.ToList<tblGROUP>())
            {
                // The links are copied with ToList first, because removing items while enumerating
                // the live collection would throw. All group and department links are dropped here
                // and rebuilt from the two arrays below.
                project.tblGROUP.Remove(group);
            }
            
            // Departments and groups go into the same collection. Ids without a tblGROUP row are
            // skipped.
            if (projectDetails.RestrictedDepartments != null)
            {
                // Add all restricted departments
                foreach (int groupId in projectDetails.RestrictedDepartments)
                {
                    tblGROUP group = timecardDB.tblGROUP.Where(t => t.Id == groupId).FirstOrDefault();
                    if (group != null)
                    {
                        project.tblGROUP.Add(group);
                    }
                }
            }

            if (projectDetails.RestrictedGroups != null)
            {
                // Add all restricted groups
                foreach (int groupId in projectDetails.RestrictedGroups)
                {
                    tblGROUP group = timecardDB.tblGROUP.Where(t => t.Id == groupId).FirstOrDefault();
                    if (group != null)
                    {
                        project.tblGROUP.Add(group);
                    }
                }
            }

            // Terminal/Browser
            foreach (lltblPROJECT_SUBSYSTEMS projectSubsystem in timecardDB.lltblPROJECT_SUBSYSTEMS.Where(t => t.refProject == projectDetails.Id).ToList<lltblPROJECT_SUBSYSTEMS>())
            {
                // Existing subsystem rows, found by projectDetails.Id, are marked Deleted. New
                // rows for the chosen flags are added afterwards.
                timecardDB.Entry(projectSubsystem).State = System.Data.Entity.EntityState.Deleted;
            }

            if (projectDetails.BrowserAllowed == true || projectDetails.TerminalAllowed == true || projectDetails.AppAllowed == true)
            {
                // This intermediate save lets EF fill in the generated project.Id for a new
                // project, which the subsystem rows below need in refProject. It also commits the
                // changes made so far. When no flag is set, the deletions are saved only by the
                // final save.
                DbHelper.SaveChanges(timecardDB, errorResult, "Fehler beim Einfügen oder Ändern des Projekts", true);

                // Subsystem codes written here: 6 for app, 3 for browser, 7 for terminal.
                if (projectDetails.AppAllowed == true)
                {
                    // Add App
                    lltblPROJECT_SUBSYSTEMS projectSubsystem = new lltblPROJECT_SUBSYSTEMS()
                    {
                        refProject = project.Id,
                        eSubSystem = 6
                    };
                    timecardDB.lltblPROJECT_SUBSYSTEMS.Add(projectSubsystem);
                }
                if (projectDetails.BrowserAllowed == true)
                {
                    // Add browser
                    lltblPROJECT_SUBSYSTEMS projectSubsystem = new lltblPROJECT_SUBSYSTEMS()
                    {
                        refProject = project.Id,
                        eSubSystem = 3
                    };
                    timecardDB.lltblPROJECT_SUBSYSTEMS.Add(projectSubsystem);
                }
                if (projectDetails.TerminalAllowed == true)
                {
                    // Add terminal
                    lltblPROJECT_SUBSYSTEMS projectSubsystem = new lltblPROJECT_SUBSYSTEMS()
                    {
                        refProject = project.Id,
                        eSubSystem = 7
                    };
                    timecardDB.lltblPROJECT_SUBSYSTEMS.Add(projectSubsystem);
                }
            }

            // FreeFields
            if (projectDetails.FreeFields != null)
            {
                // Free fields are matched by FreeFieldId. An existing row gets the new value;
                // otherwise a new row is added. A null Value is stored as an empty string, and
                // fields absent from the array keep their stored values.
                for(int i = 0; i < projectDetails.FreeFields.Length; i++)
                {
                    tblFREEFIELD_PROJECT freeFieldEntry = project.tblFREEFIELD_PROJECT.Where(t => t.refFreeField == projectDetails.FreeFields[i].FreeFieldId).FirstOrDefault();
                    if (freeFieldEntry != null)
                    {
                        // Update
                        freeFieldEntry.Value = projectDetails.FreeFields[i].Value ?? string.Empty;
                    }
                    else
                    {
                        // Add
                        freeFieldEntry = new tblFREEFIELD_PROJECT()
                        {
                            refFreeField = projectDetails.FreeFields[i].FreeFieldId,
                            Value = projectDetails.FreeFields[i].Value ?? string.Empty
                        };
                        project.tblFREEFIELD_PROJECT.Add(freeFieldEntry);
                    }
                }
            }
            
            // The final save commits the links, the new subsystem rows and the free fields. When
            // the intermediate save did not run, it commits everything.
            DbHelper.SaveChanges(timecardDB, errorResult, "Fehler beim Einfügen oder Ändern des Projekts", true);

            // The Id is returned so the client learns the key of a newly created project.
            errorResult.Id = project.Id;

            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }
    }
}
