/*
 * Serves the department administration pages of an MVC web application. It renders the page,
 * returns department trees and detail models as JSON, validates and saves edits, deletes
 * departments, and stores per-user department filters. Departments are tblGROUP rows with the
 * Department flag set, and a department's parent is the first entry of its tblGROUP1 collection;
 * several actions walk upward through that link, either to hide a subtree or to reject a cycle.
 * GetDetailsInternal builds the edit model that GetDetails and GetDetails2 return, and Change
 * takes that model back and uses its Changes list to choose which sections to write. Every action
 * shares the controller's timecardDB context, and each write goes through DbHelper.SaveChanges,
 * which reports into an ErrorResultView that is returned as JSON.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Group;
using Brabenia.TimeCard.WebServer;
using Brabenia.TimeCard.WebServer.Controllers;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using static Brabenia.TimeCard.EntityFramework.TIMECARDEntities;

namespace Brabenia.TimeCard.WebServer.Controllers.Controllers
{
    /// <summary>
    /// Every action below runs behind these two class-level filters, in addition to any
    /// TcUserAuthorizationFilter on the action itself. GetDepartments and SetFilter carry no
    /// per-action right; GetDepartments checks the department view right in its own body.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class DepartmentController : TcDbController
    {
        /// <summary>
        /// The departments page: the tree, the form and the persons to choose leaders from.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.Department, Operations = Operation.View, Order = 0)]
        public ActionResult Index()
        {
            ViewBag.PageName = General.General.Departments;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            // Leader candidates leave out deleted and hidden persons, are sorted by surname and
            // then first name, and are shown as "Surname, Firstname". The query is materialised
            // here, so the view gets a plain array rather than a live query.
            ViewBag.Persons = timecardDB.tblPERSON.Where(t => !t.Deleted && !t.Hidden).OrderBy(t => t.Surname).ThenBy(t => t.Firstname).Select(t => new SimpleListView { Id = t.Id, Name = t.Surname + ", " + t.Firstname }).ToArray();
            return View();
        }

        /// <summary>
        /// Get complete tree with departments without limiting objects of Person.
        /// </summary>
        /// <param name="loadOptions">DXLoadOption</param>
        /// <param name="isDepartment">True-Departments and False-Groups</param>
        /// <param name="onlyActive">Just active:True/false</param>
        /// <returns>ActionResult</returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Department, Operations = Operation.View, Order = 0)]
        public ActionResult GetDepartmentsTree(DataSourceLoadOptions loadOptions, bool isDepartment, bool? onlyActive)
        {
            // Builds a flat list where each node points to its parent by ParentId, and 0 means top
            // level; the tree structure exists only through these links.
            var departments = new List<GroupView>();
            // The isDepartment flag picks departments (true) or plain groups (false), and
            // generated groups never appear. Sorting by name here fixes the order in which nodes
            // enter the list.
            foreach (var d in timecardDB.tblGROUP.Where(t => t.Department == isDepartment && t.Generated == false).OrderBy(t => t.Name))
            {
                var department = new GroupView
                {
                    Id = d.Id,
                    Name = d.Name,
                    IsActive = d.Active,
                    ParentId = 0,
                };

                // Only the first parent link is read, so a group is placed under a single parent
                // even if the link collection held more than one entry.
                var parentgroup = d.tblGROUP1.FirstOrDefault();
                if (parentgroup != null)
                {
                    department.ParentId = parentgroup.Id;
                }

                departments.Add(department);
            }

            // Inactive nodes are dropped only when onlyActive is explicitly true; null and false
            // both return every node. The filter runs after the list is built, so each ParentId is
            // kept exactly as read from the database.
            if (onlyActive.HasValue && onlyActive.Value == true)
            {
                // DataSourceLoader applies the paging, sorting and filtering that the client sent
                // in loadOptions to the in-memory list, and the result is then serialised with
                // Json.NET.
                return this.Content(JsonConvert.SerializeObject(DataSourceLoader.Load(departments.Where(t => t.IsActive), loadOptions)), "application/json");
            }

            return this.Content(JsonConvert.SerializeObject(DataSourceLoader.Load(departments, loadOptions)), "application/json");
        }

        /// <summary>
        /// Get complete tree with departments and limiting objects.
        /// </summary>
        /// <param name="loadOptions">DXLoadOption</param>
        /// <param name="id">Department to treeView (Id of Person or none)</param>
        /// <param name="addroot">Add bracket sentence/Empty-Department</param>
        /// <param name="onlyActive">Just active:True/false</param>
        /// <param name="module">For department filter settings within Time Recording</param>
        /// <returns>ActionResult</returns>
        [HttpGet]
        public ActionResult GetDepartments(DataSourceLoadOptions loadOptions, int? id, bool? addroot, bool? addCurrent, bool? addEmpty, bool? onlyActive, string module)
        {
            // This action has no authorization attribute, unlike GetDepartmentsTree. A user
            // without the department view right gets an empty result here instead of a refusal.
            var groups = new List<GroupView>();

            // The right is read from the Webclient object kept in session, and the cast expects
            // that object to be present.
            if (!(Session["Webclient"] as Webclient).IsFunctionAllowed(Function.Department, Operation.View))
            {
                // The empty list still goes through DataSourceLoader, so the response has the same
                // shape as a normal load.
                return this.Content(JsonConvert.SerializeObject(DataSourceLoader.Load(groups, loadOptions)), "application/json");
            }

            // Marked departments from user filter settings
            var usedDepartments = new List<int>();
            // With a module name, the current user's saved selection for that module is read from
            // the same settings key that SetFilter writes: the fixed prefix followed by the module
            // name.
            if (!string.IsNullOrEmpty(module))
            {
                var cPersonId = DbHelper.GetCurrentPersonId(timecardDB);
                var filterKey = "timecard.user.filter.departments." + module;
                var sDepartments = timecardDB.tblUSERSETTINGS.Where(t => t.Key == filterKey && t.refPerson == cPersonId).Select(t => t.StringValue).FirstOrDefault();
                if (!string.IsNullOrEmpty(sDepartments))
                {
                    // The stored value is a comma-separated id list such as "4,7,12". Entries that
                    // fail to parse, or that parse to 0, are skipped, so "4,,x,7" yields 4 and 7.
                    foreach (var dep in sDepartments.Split(','))
                    {
                        var depId = 0;
                        int.TryParse(dep, out depId);
                        if(depId != 0)
                        {
                            usedDepartments.Add(depId);
                        }
                    }
                }
            }

            // rootId becomes the ParentId of every department that has no parent. With addroot,
            // those departments hang under the company node; without it, rootId stays 0 and they
            // stay at top level.
            var rootId = 0;
            if (addroot.HasValue == true && addroot.Value == true)
            {
                rootId = (int)AbsenceRequestTreeSpecialNodes.EntireCompany;

                // The company node is expanded, active and enabled, and it uses a fixed special id
                // rather than a database id.
                groups.Add(new GroupView
                {
                    Id = rootId,
                    Name = Group.Group.EntireCompany,
                    ParentId = 0,
                    Expanded = true,
                    IsActive = true,
                    disabled = false,
                });
            }
            // The optional no-department and current-department nodes are always top-level
            // siblings of the company node, each with its own fixed special id.
            if (addEmpty.HasValue == true && addEmpty.Value == true)
            {
                groups.Add(new GroupView
                {
                    Id = (int)AbsenceRequestTreeSpecialNodes.NoDepartment,
                    Name = "- (" + Group.Group.NoDepartment + ")",
                    ParentId = 0,
                    Expanded = true,
                    IsActive = true,
                    disabled = false,
                });
            }
            if (addCurrent.HasValue == true && addCurrent.Value == true)
            {
                groups.Add(new GroupView
                {
                    Id = (int)AbsenceRequestTreeSpecialNodes.CurrentDepartment,
                    Name = Group.Group.CurrentDepartment,
                    ParentId = 0,
                    Expanded = true,
                    IsActive = true,
                    disabled = false,
                });
            }

            // Only real departments are listed here, whatever the caller asks for. Generated
            // groups are excluded, and when onlyActive is true, inactive departments are skipped
            // before any node is built.
            foreach (var tg in timecardDB.tblGROUP.Where(t => t.Department == true && t.Generated == false).OrderBy(t => t.Name))
            {
                if (onlyActive.HasValue && onlyActive.Value && !tg.Active)
                {
                    continue;
                }
                // Inactive departments that remain in the list come back disabled. Every
                // department starts selected, which is what the client sees when no filter is
                // saved for the module.
                var group = new GroupView
                {
                    Id = tg.Id,
                    Name = tg.Name,
                    ParentId = rootId,
                    Expanded = true,
                    Selected = true,
                    IsActive = tg.Active,
                    disabled = !tg.Active,
                };
                // Once a saved filter exists, the selection follows it exactly: with 4 and 7
                // stored, only departments 4 and 7 are selected and all others are cleared.
                if (usedDepartments.Count > 0)
                {
                    group.Selected = usedDepartments.Contains(tg.Id);
                }
                // A real parent replaces rootId, so only top-level departments attach to the
                // company node.
                var pg = tg.tblGROUP1.FirstOrDefault();
                if (pg != null)
                {
                    group.ParentId = pg.Id;
                }

                groups.Add(group);
            }

            //filter person
            if (id.HasValue)
            {
                // Walks backwards so that RemoveAt does not shift the indexes still to be visited.
                // For each node the parent chain is followed upward; if the node or any of its
                // ancestors equals id, the node is removed, which drops department id together
                // with its whole subtree.
                for (var i = groups.Count - 1; i >= 0; i--)
                {
                    var groupId = groups[i].Id;
                    // Skip nodes that do not represent actual departments in the database.
                    if (timecardDB.tblGROUP.Find(groupId) == null)
                    {
                        continue;
                    }

                    // Example: 2 is under 1, 3 is under 2, and id is 2. Node 3 climbs to 2 and is
                    // removed. Node 2 matches at once and is removed. Node 1 finds no parent, ends
                    // at 0 and stays. Setting groupId to 0 after a removal ends the climb.
                    while (groupId > 0)
                    {
                        if (groupId == id.Value)
                        {
                            groups.RemoveAt(i);
                            groupId = 0;
                        }
                        else
                        {
                            // Find checks the tracked entities before querying the database, so
                            // climbing costs at most one lookup per level for each node.
                            var pg = timecardDB.tblGROUP.Find(groupId).tblGROUP1.FirstOrDefault();
                            if (pg != null)
                            {
                                groupId = pg.Id;
                            }
                            else
                            {
                                groupId = 0;
                            }
                        }
                    }
                }
            }

            // Active nodes come first because false sorts before true, and names are sorted within
            // each half; the special nodes count as active.
            return this.Content(JsonConvert.SerializeObject(DataSourceLoader.Load(groups.OrderBy(t => !t.IsActive).ThenBy(t => t.Name), loadOptions)), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Groups, Operations = Operation.View, Order = 0)]
        public ActionResult GetDepartmentHistory(int? id)
        {
            // History access depends on two person rights, one for the user's own history and one
            // for other persons. DbHelper turns them into the set of person ids this user may see.
            var webclient = Session["Webclient"] as Webclient;
            //get all allowed persons for current user
            var selfHistoryAllowed = webclient.IsFunctionAllowed(Function.Persons, Operation.ViewHistory);
            var otherHistoryAllowed = webclient.IsFunctionAllowed(Function.Persons, Operation.ViewHistoryOthers);

            var allowedPersons = DbHelper.GetAllowedPersons(timecardDB, selfHistoryAllowed, otherHistoryAllowed, true);

            var departmentHistory = new List<GroupHistoryView>();

            // Without an id, the result is an empty JSON array.
            if (id.HasValue)
            {
                // check rights
                if (!allowedPersons.Contains(id.Value) && id.Value > 0)
                {
                    // Reached only for a positive id outside the allowed set. The exception is not
                    // caught in this action, so the request ends with it.
                    throw new Exception("Sie haben keine Rechte die Abteilungshistorie dieser Person anzusehen.");
                }

                //get departments for given person id without default membership
                var history = timecardDB.ltblPERSON_GROUPS.Where(t => t.refPerson == id && t.tblGROUP.Department && !t.Leader && !t.IsDefault);

                // Each remaining row is one period of membership in a department, with its
                // validity range; the query above has already excluded leader rows and default
                // memberships.
                foreach (var his in history)
                {
                    var from = his.ValidFrom;

                    var groupHistory = new GroupHistoryView
                    {
                        Id = his.Id,
                        From = from,
                        To = his.ValidTo,
                        Name = his.tblGROUP.Name,
                    };
                    departmentHistory.Add(groupHistory);
                }
            }

            // Sorted by start date, so the periods read in time order.
            return this.Content(JsonConvert.SerializeObject(departmentHistory.OrderBy(t => t.From)), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.Department, Operations = Operation.View, Order = 0)]
        [HttpGet]
        public ActionResult GetDetails(int Id)
        {
            // GetDetails and GetDetails2 share the same model builder but require different
            // rights: department view here, group view for GetDetails2.
            var details = this.GetDetailsInternal(Id);

            return this.Content(JsonConvert.SerializeObject(details), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.Groups, Operations = Operation.View, Order = 0)]
        [HttpGet]
        public ActionResult GetDetails2(int Id)
        {
            var details = this.GetDetailsInternal(Id);
            // AddDetails copies the model into the GroupDetailsView2 shape and recomputes the
            // IsUsed flag of the time-recording part.
            var pGroups = this.AddDetails(details);
            return this.Content(JsonConvert.SerializeObject(pGroups), "application/json");
        }
        /// <summary>
        /// Copies GroupDetailsView and its TimeRecordingView field by field into GroupDetailsView2
        /// and TimeRecordingViewGroup. Collections such as GroupMembers, GroupLeaders and
        /// FreeFields are assigned by reference, so they are shared with the source model. The
        /// method expects model.TimeRecording to be non-null.
        /// </summary>
        private GroupDetailsView2 AddDetails(GroupDetailsView model)
        {
            var tr = model.TimeRecording;

            var pGroups = new GroupDetailsView2
            {
                Id = model.Id,
                Name = model.Name,
                HasExchSyncCalLicence = model.HasExchSyncCalLicence,
                ExchSyncDomainNames = model.ExchSyncDomainNames,
                GroupMembersChangeDate = model.GroupMembersChangeDate,
                GroupMembersChanged = model.GroupMembersChanged,
                GroupMembers = model.GroupMembers,
                GroupLeaders = model.GroupLeaders,
                FreeFields = model.FreeFields,
                Description = model.Description,
                HasTrProfile = model.HasTrProfile,
                IsActive = model.IsActive,
                IsDepartment = model.IsDepartment,
                IsUsed = model.IsUsed,
                Leader = model.Leader,
                ParentId = model.ParentId,
                ExchSyncCalEmails = model.ExchSyncCalEmails,
                ExchSyncCalCalendars = model.ExchSyncCalCalendars,
            };

            // IsUsed starts as false and is replaced below; every other time-recording field is
            // copied unchanged.
            var tr2 = new TimeRecordingViewGroup
            {
                CalculationTemplateChanged = tr.CalculationTemplateChanged,
                CalculationTemplateCurrent = tr.CalculationTemplateCurrent,
                CalculationTemplateId = tr.CalculationTemplateId,
                DateFirstDayOfMonth = tr.DateFirstDayOfMonth,
                DateOfCalculationTemplate = tr.DateOfCalculationTemplate,
                DateOfHoliday = tr.DateOfHoliday,
                DateOfHolidayProfile = tr.DateOfHolidayProfile,
                DateOfWorkingProfile = tr.DateOfWorkingProfile,
                FirstDayOfMonth = tr.FirstDayOfMonth, /*text has to be translated on client side*/
                FirstDayOfMonthChanged = tr.FirstDayOfMonthChanged,
                HasOpenRequests = tr.HasOpenRequests,
                HolidayFirstAt = tr.HolidayFirstAt,
                HolidayProfile = tr.HolidayProfile,
                HolidayProfileChanged = tr.HolidayProfileChanged,
                HolidayProfileId = tr.HolidayProfileId,
                HolidayType = tr.HolidayType,
                HolidayTypeFirstYear = tr.HolidayTypeFirstYear,
                Id = tr.Id,
                IsUsed = false,
                MessageProfileIdAbsAppApprove = tr.MessageProfileIdAbsAppApprove,
                MessageProfileIdAbsAppCreate = tr.MessageProfileIdAbsAppCreate,
                MessageProfileIdAbsAppCreateReminder = tr.MessageProfileIdAbsAppCreateReminder,
                MessageProfileIdAbsAppNextSupervisor = tr.MessageProfileIdAbsAppNextSupervisor,
                MessageProfileIdAbsAppNextSupervisorReminder = tr.MessageProfileIdAbsAppNextSupervisorReminder,
                MessageProfileIdAbsAppReject = tr.MessageProfileIdAbsAppReject,
                MessageProfileIdInconsistent = tr.MessageProfileIdInconsistent,
                MessageProfileIdNotifications = tr.MessageProfileIdNotifications,
                NewTargetHours = tr.NewTargetHours,
                NumberHolidays = tr.NumberHolidays,
                NumberHolidaysChanged = tr.NumberHolidaysChanged,
                NumberHolidaysFirstYear = tr.NumberHolidaysFirstYear,
                Supervisor1Department = tr.Supervisor1Department,
                Supervisor1Global = tr.Supervisor1Global,
                Supervisor1Group = tr.Supervisor1Group,
                Supervisor1Person = tr.Supervisor1Person,
                Supervisor1Type = tr.Supervisor1Type,
                Supervisor1Used = tr.Supervisor1Used,
                Supervisor2Department = tr.Supervisor2Department,
                Supervisor2Global = tr.Supervisor2Global,
                Supervisor2Group = tr.Supervisor2Group,
                Supervisor2Person = tr.Supervisor2Person,
                Supervisor2Type = tr.Supervisor2Type,
                Supervisor2Used = tr.Supervisor2Used,
                Supervisor3Department = tr.Supervisor3Department,
                Supervisor3Global = tr.Supervisor3Global,
                Supervisor3Group = tr.Supervisor3Group,
                Supervisor3Person = tr.Supervisor3Person,
                Supervisor3Type = tr.Supervisor3Type,
                Supervisor3Used = tr.Supervisor3Used,
                TargetHours = tr.TargetHours,
                WorkingProfileChanged = tr.WorkingProfileChanged,
                WorkingProfileCurrent = tr.WorkingProfileCurrent,
                WorkingProfileId = tr.WorkingProfileId,
                WorkingProfileRecognitionChanged = tr.WorkingProfileRecognitionChanged,
                WorkingProfileRecognitionChangeDate = tr.WorkingProfileRecognitionChangeDate,
                WorkingProfileRecognitionId = tr.WorkingProfileRecognitionId,
                WorkingProfileRecognitionName = tr.WorkingProfileRecognitionName,
            };

            pGroups.TimeRecording = tr2;

            var pgdb = timecardDB.tblTREC_PROFILE.FirstOrDefault(t => t.Id == pGroups.TimeRecording.Id);

            // test if there is tblPerson_TrProfile with default membership
            var group = timecardDB.tblGROUP.FirstOrDefault(g => g.Id == pGroups.Id);
            // Default membership means at least one ltblPERSON_GROUPS row with IsDefault set. A
            // department that is not found, such as one not yet saved, counts as not used.
            var hasDefaultMembership = group != null &&
                                       group.ltblPERSON_GROUPS.Where(t => t.IsDefault).Any();

            pGroups.TimeRecording.IsUsed = hasDefaultMembership;

            return pGroups;
        }

        /// <summary>
        /// Get details by its Id.
        /// </summary>
        /// <param name="Id">Department's Id</param>
        /// <returns>Content with GroupDetailsView</returns>
        private GroupDetailsView GetDetailsInternal(int Id)
        {
            // Starting values for a department that has no time-recording profile or does not
            // exist yet; the -1 ids mean nothing is selected. If a profile is found further down,
            // it replaces this whole object.
            var timerecording = new TimeRecordingView
            {
                Id = -1,
                WorkingProfileId = -1,
                WorkingProfileRecognitionId = -1,
                DateOfWorkingProfile = null,
                DateOfCalculationTemplate = null,
                CalculationTemplateCurrent = null,
                NumberHolidays = 0,
                DateOfHoliday = null,
                HolidayFirstAt = 3,
                FirstDayOfMonth = 0, /*text has to be translated on client side*/
                DateFirstDayOfMonth = null,
                HolidayProfile = "-",
                DateOfHolidayProfile = null,
                TargetHours = -1,
                HolidayProfileChanged = true,
                WorkingProfileChanged = true,
                NumberHolidaysChanged = true,
                FirstDayOfMonthChanged = true,
            };

            //get calculation templates
            if (timecardDB.tblCALCULATION.Any(t => t.Id == (int)Calculation.Template1 && t.Active && !t.Deleted) && timecardDB.tblCALCULATION.Any(t => t.Id == (int)Calculation.Template2 && t.Active && !t.Deleted))
            {
                // Both template ids and names are offered only when both calculation templates
                // exist, are active and are not deleted. If either test fails, the two arrays keep
                // their defaults.
                timerecording.CalculationTemplateId = new int[] { (int)Calculation.Template1, (int)Calculation.Template2 };
                timerecording.CalculationTemplateCurrent = new string[] { timecardDB.tblCALCULATION.Where(t => t.Id == (int)Calculation.Template1).Select(t => t.Name).FirstOrDefault(), timecardDB.tblCALCULATION.Where(t => t.Id == (int)Calculation.Template2).Select(t => t.Name).FirstOrDefault() };
            }
            // Id -1 marks a department that is not yet in the database; Change treats any id it
            // cannot find as a new department.
            var model = new GroupDetailsView
            {
                Id = -1,
                IsActive = true,
                ParentId = 0,
                IsUsed = false,
                Name = string.Empty,
                Description = string.Empty,
                HasTrProfile = false,
                FreeFields = null,
                TimeRecording = timerecording,
                GroupLeaders = null,
                HasExchSyncCalLicence = false,
                ExchSyncDomainNames = string.Empty,
                ExchSyncCalEmails = new List<string>(),
                ExchSyncCalCalendars = new List<string>(),
            };

            // Read with AsNoTracking, so the context does not track changes to this entity while
            // the edit model is built.
            var group = timecardDB.tblGROUP.AsNoTracking().FirstOrDefault(t => t.Id == Id);

            if (group != null)
            {
                model.Id = group.Id;
                model.Name = group.Name;
                model.Description = group.Description;

                model.IsActive = group.Active;

                // The first parent link gives ParentId; top-level departments keep 0.
                var pg = group.tblGROUP1.FirstOrDefault();
                if (pg != null)
                {
                    model.ParentId = pg.Id;
                }

                var pgCurrent = group.tblTREC_PROFILE.FirstOrDefault();

                if (pgCurrent != null)
                {
                    model.HasTrProfile = true;
                    // An existing profile is converted by TimerecordingController, and the result
                    // replaces the defaults set above, including the calculation template arrays.
                    model.TimeRecording = TimerecordingController.GetTimeRecordingProfile(timecardDB, pgCurrent, null, 0);
                }
                else
                {
                    model.HasTrProfile = false;

                    //set default values for new time recording profile groupInfo. On save the it will be created!
                    var workingProfileId = timecardDB.tblWORKING_PROFILE.OrderBy(t => t.Id).Select(t => t.Id).FirstOrDefault();
                    // With no profile, the form is prefilled with the lowest-id working profile
                    // and holiday profile. If either table is empty, FirstOrDefault gives 0 for
                    // the id and null for the name.
                    var holidayProfileName = timecardDB.tblHOLIDAY_PROFILE.OrderBy(t => t.Id).Select(t => t.Name).FirstOrDefault();
                    var holidayProfileId = timecardDB.tblHOLIDAY_PROFILE.OrderBy(t => t.Id).Select(t => t.Id).FirstOrDefault();

                    model.TimeRecording.WorkingProfileId = workingProfileId;
                    model.TimeRecording.HolidayProfile = holidayProfileName;
                    model.TimeRecording.HolidayProfileId = holidayProfileId;
                    model.TimeRecording.FirstDayOfMonth = 1; /*when group has no profile: new profiles have always first day of month = 1*/
                }
            }
            else
            {
                // A department that is not found gets the same prefill as an existing department
                // without a profile.
                model.HasTrProfile = false;

                //set default values for new time recording profile group. On save the it will be created!
                var workingProfileId = timecardDB.tblWORKING_PROFILE.OrderBy(t => t.Id).Select(t => t.Id).FirstOrDefault();
                var holidayProfileName = timecardDB.tblHOLIDAY_PROFILE.OrderBy(t => t.Id).Select(t => t.Name).FirstOrDefault();
                var holidayProfileId = timecardDB.tblHOLIDAY_PROFILE.OrderBy(t => t.Id).Select(t => t.Id).FirstOrDefault();

                model.TimeRecording.WorkingProfileId = workingProfileId;
                model.TimeRecording.HolidayProfile = holidayProfileName;
                model.TimeRecording.HolidayProfileId = holidayProfileId;
                model.TimeRecording.FirstDayOfMonth = 1; /*when group has no profile: new profiles have always first day of month = 1*/
            }

            var fflistDetails = new List<FreeFieldEntryView>();
            // Lists the active free fields of type 2 in OrderNo order. Each one starts with Id -1
            // and an empty value, and a value already stored for this department replaces both.
            foreach (var freeField in timecardDB.tblFREE_FIELD.Where(t => t.eType == 2 && t.Active).OrderBy(t => t.OrderNo))
            {
                var freeFileGroup = new FreeFieldEntryView
                {
                    Id = -1,
                    FreeFieldId = freeField.Id,
                    DataType = freeField.eDataType,
                    Name = freeField.Name,
                    Lookup = freeField.Lookup,
                    Value = string.Empty,
                };
                if (group != null)
                {
                    // One query per free field looks up this department's stored value; new
                    // departments skip the lookup and keep the empty value.
                    var value = timecardDB.tblFREEFIELD_GROUP.FirstOrDefault(t => t.refFreeField == freeField.Id && t.refGroup == group.Id);
                    if (value != null)
                    {
                        freeFileGroup.Id = value.Id;
                        freeFileGroup.Value = value.Value;
                    }
                }
                fflistDetails.Add(freeFileGroup);
            }

            model.FreeFields = fflistDetails.ToArray();

            //Check if exchange sync module is active for given Database
            using (var ctx = (Session["Webclient"] as Webclient).CreateAgentCtx())
            {
                // The domain names are read through a separate agent context, created from the
                // session's Webclient and disposed by the using block. The setting key comes from
                // the first row of viewSettingsKeyname, so that view needs a row. If the setting
                // is missing, the result is an empty string.
                var keyExchSyncDomainNames = ctx.viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncDomainNames;
                var tblSetting = ctx.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyExchSyncDomainNames));

                // Exchange Synchronization TcCore Domains
                if (tblSetting == null)
                {
                    model.ExchSyncDomainNames = string.Empty;
                }
                else
                {
                    model.ExchSyncDomainNames = tblSetting.StringValue;
                }
            }

            if (group != null)
            {
                // Exchange Synchronization Settings - Email
                var emailAddresses = group.tblEMAIL.ToList();

                if (emailAddresses != null)
                {
                    foreach (var emailAddress in emailAddresses)
                    {
                        // Only addresses of the ExchSyncPrivate type are listed; GetValueOrDefault
                        // turns a null address type into 0.
                        if (emailAddress.eMailAddressType.GetValueOrDefault() == (int)EAddressType.ExchSyncPrivate)
                        {
                            model.ExchSyncCalEmails.Add(emailAddress.Email);
                        }
                    }
                }

                // Exchange Synchronization Settings - Calendar
                var calAddresses = group.tblCALENDAR_ADDRESS.ToList();

                if (calAddresses != null)
                {
                    foreach (var calAddress in calAddresses)
                    {
                        // Likewise, only ExchSync calendar addresses are listed.
                        if (calAddress.eCalendarAddressType.GetValueOrDefault() == (int)ECalendarAddressType.ExchSync)
                        {
                            model.ExchSyncCalCalendars.Add(calAddress.CalendarAddress);
                        }
                    }
                }
            }

            // Leader person ids, sorted ascending; null when the department is not found.
            model.GroupLeaders = (group != null) ? group.ltblPERSON_GROUPS.Where(t => t.Leader).OrderBy(o => o.refPerson).Select(p => p.refPerson).ToList() : null;

            // A department counts as used when it has a non-leader member, is referenced in
            // tblSUPERVISOR, or has application-group entries. Delete uses the same three tests to
            // block deletion.
            model.IsUsed = (group != null) ? group.ltblPERSON_GROUPS.Where(t => !t.Leader).Any() || group.tblSUPERVISOR.Any() || group.ltblPERSON_APPLICATIONGROUPS.Any() : false;

            // Check if license for Exchange Synchronization Module is valid
            var lState = timecardDB.GetLicenseState(TcCore.ExchangeSync.ExchangeSyncLicence.HasValidCalLicence());
            if (lState.HasFlag(LicenseState.ExchangeSyncCalLicenceOk))
            {
                model.HasExchSyncCalLicence = true;
            }

            //get selected message profiles
            if (group != null)
            {
                // For an existing department, each notification category reads its own
                // ltblGROUP_MESSAGEPROFILE row. A category without a row gets the default value of
                // refMessageProfile's type.
                model.TimeRecording.MessageProfileIdAbsAppCreate = timecardDB.ltblGROUP_MESSAGEPROFILE.Where(m => m.Category.Equals((int)NotificationExt.AbsAppCreate) && m.refGroup == group.Id).Select(i => i.refMessageProfile).FirstOrDefault();
                model.TimeRecording.MessageProfileIdAbsAppCreateReminder = timecardDB.ltblGROUP_MESSAGEPROFILE.Where(m => m.Category.Equals((int)NotificationExt.AbsAppCreateReminder) && m.refGroup == group.Id).Select(i => i.refMessageProfile).FirstOrDefault();
                model.TimeRecording.MessageProfileIdAbsAppApprove = timecardDB.ltblGROUP_MESSAGEPROFILE.Where(m => m.Category.Equals((int)NotificationExt.AbsAppApprove) && m.refGroup == group.Id).Select(i => i.refMessageProfile).FirstOrDefault();
                model.TimeRecording.MessageProfileIdAbsAppReject = timecardDB.ltblGROUP_MESSAGEPROFILE.Where(m => m.Category.Equals((int)NotificationExt.AbsAppReject) && m.refGroup == group.Id).Select(i => i.refMessageProfile).FirstOrDefault();
                model.TimeRecording.MessageProfileIdInconsistent = timecardDB.ltblGROUP_MESSAGEPROFILE.Where(m => m.Category.Equals((int)NotificationExt.Inconsistent) && m.refGroup == group.Id).Select(i => i.refMessageProfile).FirstOrDefault();
                model.TimeRecording.MessageProfileIdAbsAppNextSupervisor = timecardDB.ltblGROUP_MESSAGEPROFILE.Where(m => m.Category.Equals((int)NotificationExt.AbsAppNextSupervisor) && m.refGroup == group.Id).Select(i => i.refMessageProfile).FirstOrDefault();
                model.TimeRecording.MessageProfileIdAbsAppNextSupervisorReminder = timecardDB.ltblGROUP_MESSAGEPROFILE.Where(m => m.Category.Equals((int)NotificationExt.AbsAppNextSupervisorReminder) && m.refGroup == group.Id).Select(i => i.refMessageProfile).FirstOrDefault();
                model.TimeRecording.MessageProfileIdNotifications = timecardDB.ltblGROUP_MESSAGEPROFILE.Where(m => m.Category.Equals((int)NotificationExt.Notifications) && m.refGroup == group.Id).Select(i => i.refMessageProfile).FirstOrDefault();
            }
            else
            {
                // For a new department, the system default profiles are offered. Create and
                // create-reminder share one default, next-supervisor and its reminder share
                // another, and reject and notifications share a third; approve and inconsistent
                // each have their own.
                model.TimeRecording.MessageProfileIdAbsAppCreate = timecardDB.tblMESSAGEPROFILE.Where(m => m.SystemDefaultProfile.Equals(1)).Select(i => i.Id).FirstOrDefault();
                model.TimeRecording.MessageProfileIdAbsAppCreateReminder = timecardDB.tblMESSAGEPROFILE.Where(m => m.SystemDefaultProfile.Equals(1)).Select(i => i.Id).FirstOrDefault();
                model.TimeRecording.MessageProfileIdAbsAppApprove = timecardDB.tblMESSAGEPROFILE.Where(m => m.SystemDefaultProfile.Equals(2)).Select(i => i.Id).FirstOrDefault();
                model.TimeRecording.MessageProfileIdAbsAppReject = timecardDB.tblMESSAGEPROFILE.Where(m => m.SystemDefaultProfile.Equals(3)).Select(i => i.Id).FirstOrDefault();
                model.TimeRecording.MessageProfileIdInconsistent = timecardDB.tblMESSAGEPROFILE.Where(m => m.SystemDefaultProfile.Equals(5)).Select(i => i.Id).FirstOrDefault();
                model.TimeRecording.MessageProfileIdAbsAppNextSupervisor = timecardDB.tblMESSAGEPROFILE.Where(m => m.SystemDefaultProfile.Equals(4)).Select(i => i.Id).FirstOrDefault();
                model.TimeRecording.MessageProfileIdAbsAppNextSupervisorReminder = timecardDB.tblMESSAGEPROFILE.Where(m => m.SystemDefaultProfile.Equals(4)).Select(i => i.Id).FirstOrDefault();
                model.TimeRecording.MessageProfileIdNotifications = timecardDB.tblMESSAGEPROFILE.Where(m => m.SystemDefaultProfile.Equals(3)).Select(i => i.Id).FirstOrDefault();
            }

            return model;
        }

        /// <summary>
        /// Change department's details.
        /// </summary>
        /// <param name="groupDetails">GroupDetailsView</param>
        /// <returns>Content with ErrorResultView</returns>
        [TcUserAuthorizationFilter(Function = Function.Department, Operations = Operation.Edit, Order = 0)]
        [HttpPost]
        public ActionResult Change(GroupDetailsView groupDetails)
        {
            // Result with default values.
            var result = new ErrorResultView
            {
                Code = 0,
                Text = "Die ausgewählte Abteilung wurde geändert.",
                Id = groupDetails.Id,
            };

            // Trimming before validation means "  Sales  " is checked and stored as "Sales", and a
            // name of spaces only fails the empty test. Codes used: 10 empty, 17 reserved name, 18
            // too long, 19 leaders missing, 15 duplicate, 11 cycle, 12 description too long, 13
            // profile or message-profile failure, 14 profile still in use.
            groupDetails.Name = (groupDetails.Name ?? string.Empty).Trim();

            // Search for temporary group record...
            var initgroup = timecardDB.tblGROUP.FirstOrDefault(t => t.Name == "init");

            // ... and try to find an existing group with current ID.
            var group = timecardDB.tblGROUP.Find(groupDetails.Id);

            // If true, the dummy group will be removed from the DB context. It will never be
            // written to the DB.
            var wasGroupCreated = false;

            // Empty department names are not allowed.
            if (string.IsNullOrEmpty(groupDetails.Name))
            {
                // The name checks return before anything is written, using the client's id in
                // result.
                result.Code = 10;
                result.Text = "Es muss eine Bezeichnung eingegeben werden.";

                return this.Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // "-" and "init" in any casing are refused, because "init" is the temporary name that
            // Change gives a new record below.
            if (groupDetails.Name == "-" || groupDetails.Name.ToLowerInvariant() == "init")
            {
                result.Code = 17;
                result.Text = "Die Bezeichnung der Abteilung ist unzulässig.";

                return this.Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // Department names can have max. 30 characters.
            if (groupDetails.Name.Length > 30)
            {
                // The 30-character limit applies to the trimmed name, so a 32-character input with
                // one leading and one trailing space passes.
                result.Code = 18;
                result.Text = "Die Bezeichnung darf maximal 30 Zeichen lang sein.";

                return this.Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // The initial value for the department name is "init", which is not a valid department name...
            if (initgroup != null)
            {
                // ... so delete it.
                timecardDB.tblGROUP.Remove(initgroup);

                // A record still named "init" is removed and saved immediately. DbHelper writes
                // any failure into result, and because most later checks set their own code only
                // while result.Code is 0, the earlier failure text is the one that is kept.
                DbHelper.SaveChanges(timecardDB, result, "Fehler beim Löschen von temporären Einträgen", true);
            }

            // A department used as supervisor in absence requests needs at least one department leader.
            if (timecardDB.tblSUPERVISOR.Any(t => t.refGroup == groupDetails.Id) || timecardDB.tblSUPERVISOR.Any(t => t.refApplGroup == groupDetails.Id))
            {
                // A department referenced in tblSUPERVISOR, either as refGroup or as refApplGroup,
                // must keep at least one leader in the submitted list; a null or empty
                // GroupLeaders list is refused with code 19.
                if (groupDetails.GroupLeaders == null || !groupDetails.GroupLeaders.Any())
                {
                    result.Code = 19;
                    result.Text = "Die Abteilung wird im Antragswesen verwendet zur Konfiguration eines Vorgesetzten. Eine solche Abteilung benötigt mindestens einen Abteilungsleiter.";

                    return this.Content(JsonConvert.SerializeObject(result), "application/json");
                }
            }

            // If there's no department record with the given ID, we have to create one...
            if (group == null)
            {
                // ... with a temporary name "init", since group names can never be "init".
                group = new tblGROUP { Name = "init", Department = true };

                // Store the department in the DB context.
                timecardDB.tblGROUP.Add(group);

                // Even though we don't yet know if the new group's name can be stored as desired,
                // save the temporary group record with name "init" to assign a group ID.
                // This ID is used in further update operations (like member assignment).
                DbHelper.SaveChanges(timecardDB, result, "Fehler beim Einfügen oder Ändern der Abteilung", true);
                // If this first insert fails, the request ends here with DbHelper's error, before
                // any other field of the new record has been set.
                if (result.Code != 0)
                {
                    return this.Content(JsonConvert.SerializeObject(result), "application/json");
                }

                // From here on, the "init" record is already in the database, so every later early
                // return removes it again through RemoveNewDepartment.
                wasGroupCreated = true;
                result.Text = "Die neue Abteilung wurde hinzugefügt.";
            }

            // Set department flag explicitly (groups are groups, departments have this flag set).
            // Groups and departments cannot be changed at runtime because this would invalidate
            // all assigned member objects...

            group.Active = groupDetails.IsActive;
            // The flag is forced on every save, so even a plain group saved through this action
            // becomes a department.
            group.Department = true;

            // pId holds the requested parent for the cycle walk below; the parent link itself is
            // added only after all checks pass.
            var pId = groupDetails.ParentId;

            // Set new department name
            group.Name = groupDetails.Name;
            // These assignments, and the parent link cleared next, stay in the context until a
            // save. An early return for an existing department leaves them unsaved in this
            // request.
            group.Description = groupDetails.Description;

            // Drop old parent.
            group.tblGROUP1.Clear();

            // Check that there is no other department with the same name...
            // ... otherwise the changes will not be stored.
            if (timecardDB.tblGROUP.Any(t => t.Id != group.Id && t.Name.Equals(groupDetails.Name)))
            {
                // Remove newly created group, if there was any, since it cannot be stored.
                if (wasGroupCreated)
                {
                    // Deleting the record that was just inserted keeps a failed create from
                    // leaving a row named "init". The same step repeats for every later failure.
                    this.RemoveNewDepartment(group);
                }

                // Set error message if any other error message hasn't been set before.
                if (result.Code == 0)
                {
                    // The duplicate test runs over all tblGROUP rows, departments and plain groups
                    // alike, and excludes only this record; a new department named like an
                    // existing group is refused with code 15.
                    result.Code = 15;
                    result.Text = "Die Bezeichnug der Abteilung wird bereits für eine andere Abteilung oder Gruppe verwendet.";
                }

                return this.Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // Check that department is not its own parent (walk up the hierarchy).
            while ((pId > 0) && (timecardDB.tblGROUP.Find(pId) != null))
            {
                // Walks from the requested parent up through first-parent links until it reaches a
                // top-level department or a missing id; meeting the edited id means the parent
                // lies in its own subtree. Example: 2 under 1, 3 under 2, editing 1 with parent 3
                // visits 3, 2, 1 and fails with 11. A new department's id, such as -1, is never
                // met.
                if (pId == groupDetails.Id)
                {
                    // Remove newly created group, if there was any, since it cannot be stored.
                    if (wasGroupCreated)
                    {
                        this.RemoveNewDepartment(group);
                    }

                    // Set error message if any other error message hasn't been set before.
                    if (result.Code == 0)
                    {
                        result.Code = 11;
                        result.Text = "Die übergeordnete Abteilung kann nicht selbst die Abteilung oder eine untergeordnete Abteilung sein.";
                    }

                    return this.Content(JsonConvert.SerializeObject(result), "application/json");
                }

                // Find runs again for the same id to read its first parent link; the loop
                // condition has already confirmed that the row exists.
                var parent = timecardDB.tblGROUP.Find(pId).tblGROUP1.FirstOrDefault();
                if (parent == null)
                {
                    // Root department reached.
                    pId = 0;
                }
                else
                {
                    // Hierarchy: continue loop test with this parent group ID.
                    pId = parent.Id;
                }
            }

            // Descriptions of up to 150 characters are accepted, and null or empty passes. Unlike
            // the name, the description is not trimmed before the check.
            var length = 150;
            // Check department description length.
            if ((!string.IsNullOrEmpty(groupDetails.Description)) && (groupDetails.Description.Length > length))
            {
                // Remove newly created group, if there was any, since it cannot be stored.
                if (wasGroupCreated)
                {
                    this.RemoveNewDepartment(group);
                }

                // Inform user about max description length.
                if (result.Code == 0)
                {
                    result.Code = 12;
                    result.Text = "Die Beschreibung darf maximal 150 Zeichen lang sein.";
                }

                return this.Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // If there is a valid parent assigned, add relation now.
            if (groupDetails.ParentId > 0)
            {
                // The parent link is added only for a positive ParentId; with 0 the department
                // stays top level, because the old link was cleared above.
                group.tblGROUP1.Add(timecardDB.tblGROUP.Find(groupDetails.ParentId));
            }

            // Set default values
            var changeFreefields = false;
            // Each flag enables one section of the save. A section whose flag stays false keeps
            // its stored data, whatever the submitted model holds for it.
            var changeExSyncCalEmail = false;
            var changeExSyncCalCalendar = false;
            var changeDepartmentLeaders = false;
            var changeButtonCalc = false;
            var changeAbsAppCreate = false;
            var changeAbsAppCreateReminder = false;
            var changeAbsAppApprove = false;
            var changeAbsAppReject = false;
            var changeMessageProfileIdInconsistent = false;
            var changeAbsAppNextSupervisor = false;
            var changeAbsAppNextSupervisorReminder = false;
            var changeAbsAppNotifications = false;

            // Check properties and save changes
            if (groupDetails.Changes == null)
            {
                // A null Changes list writes every section. An empty list matches neither branch
                // and leaves every flag false, so only name, description, active flag and parent
                // are saved.
                changeFreefields = true;
                changeExSyncCalEmail = true;
                changeExSyncCalCalendar = true;
                changeDepartmentLeaders = true;
                changeButtonCalc = true;
                changeAbsAppCreate = true;
                changeAbsAppCreateReminder = true;
                changeAbsAppApprove = true;
                changeAbsAppReject = true;
                changeMessageProfileIdInconsistent = true;
                changeAbsAppNextSupervisor = true;
                changeAbsAppNextSupervisorReminder = true;
                changeAbsAppNotifications = true;
            }
            else if (groupDetails.Changes.Count > 0)
            {
                for (var i = 0; i < groupDetails.Changes.Count; i++)
                {
                    // Null and empty entries are ignored, and unknown names reach the default
                    // branch, which changes nothing.
                    var change = groupDetails.Changes[i];
                    if (change != null && change != "")
                    {
                        //with a column added, old named settings have to start with a simple property
                        if (change.StartsWith("person"))
                        {
                            // Prefixes are collapsed before the switch. For example, "person-1"
                            // becomes "person" and "freefield-3" becomes "freefield", so any
                            // suffixed entry maps to its base case.
                            change = "person";
                        }
                        else if (change.StartsWith("supervisor"))
                        {
                            change = "supervisor";
                        }
                        else if (change.StartsWith("freefield"))
                        {
                            change = "freefield";
                        }
                        switch (change)
                        {
                            case "freefield":
                                changeFreefields = true;
                                break;
                            case "exsync-email":
                                changeExSyncCalEmail = true;
                                break;
                            case "exsync-calendar":
                                changeExSyncCalCalendar = true;
                                break;
                            case "group-leaders":
                                changeDepartmentLeaders = true;
                                break;
                            // These four Exchange sync option names enable only the free-field
                            // section, not the email or calendar sections.
                            case "exsync-private":
                            case "exsync-event":
                            case "exsync-state":
                            case "exsync-categories":
                                changeFreefields = true;
                                break;

                            // Profile presence, button calculations, person, supervisor and
                            // holiday-first-at entries all enable the one time-recording section,
                            // which writes the whole TimeRecording model.
                            case "has-timerecording-profile":
                            case "button-calcs":
                                changeButtonCalc = true;
                                break;
                            case "person":
                                changeButtonCalc = true;
                                break;
                            case "supervisor":
                                changeButtonCalc = true;
                                break;
                            case "holiday-first-at":
                                changeButtonCalc = true;
                                break;
                            case "message-profile-abs-create":
                                changeAbsAppCreate = true;
                                break;
                            case "message-profile-abs-next":
                                changeAbsAppNextSupervisor = true;
                                break;
                            case "message-profile-abs-create-reminder":
                                changeAbsAppCreateReminder = true;
                                break;
                            case "message-profile-abs-approve":
                                changeAbsAppApprove = true;
                                break;
                            case "message-profile-abs-reject":
                                changeAbsAppReject = true;
                                break;
                            case "message-profile-inco":
                                changeMessageProfileIdInconsistent = true;
                                break;
                            case "message-profile-abs-next-reminder":
                                changeAbsAppNextSupervisorReminder = true;
                                break;
                            case "message-profile-notifications":
                                changeAbsAppNotifications = true;
                                break;
                            default:
                                break;
                        }
                    }
                }
            }

            // FreeFields
            if (groupDetails.FreeFields != null && changeFreefields && groupDetails.FreeFields != null)
            {
                // Each submitted free field updates this department's row for its FreeFieldId, or
                // adds one if none exists, and a null value is stored as an empty string. Stored
                // fields that are missing from the submission are left as they are.
                for (var i = 0; i < groupDetails.FreeFields.Length; i++)
                {
                    var fieldEntry = group.tblFREEFIELD_GROUP.FirstOrDefault(t => t.refFreeField == groupDetails.FreeFields[i].FreeFieldId);

                    if (fieldEntry != null)
                    {
                        fieldEntry.Value = groupDetails.FreeFields[i].Value ?? string.Empty;
                    }
                    else
                    {
                        fieldEntry = new tblFREEFIELD_GROUP
                        {
                            refFreeField = groupDetails.FreeFields[i].FreeFieldId,
                            Value = groupDetails.FreeFields[i].Value ?? string.Empty,
                        };
                        // New rows are attached through the navigation collection, so Entity
                        // Framework sets their relationship to this department when the changes
                        // are saved.
                        group.tblFREEFIELD_GROUP.Add(fieldEntry);
                    }
                }
            }

            // Exchange Synchronization Settings - Email
            if (changeExSyncCalEmail)
            {
                // Check if one email address is input or email is deleted
                if (groupDetails.ExchSyncCalEmails != null && groupDetails.ExchSyncCalEmails.Count > 0)
                {
                    // If no email address is input, go ahead and ignore the email entry
                    if (!groupDetails.ExchSyncCalEmails[0].Equals(""))
                    {
                        // Only ExchSyncPrivate addresses are handled here; other email types of
                        // the department are never added or removed. When the first submitted
                        // entry is an empty string, the whole section is skipped and the stored
                        // addresses stay.
                        var emailAddresses = group.tblEMAIL.Where(t => t.eMailAddressType.GetValueOrDefault() == (int)EAddressType.ExchSyncPrivate).ToList();

                        // Check if no email address currently exists for exchange synchronization
                        if (emailAddresses.Count == 0)
                        {
                            // With nothing stored yet, every submitted address is added after
                            // trimming, with an empty Name.
                            foreach (var newEmail in groupDetails.ExchSyncCalEmails)
                            {
                                group.tblEMAIL.Add(new tblEMAIL { Name = string.Empty, Email = newEmail.Trim(), eMailAddressType = (int)EAddressType.ExchSyncPrivate });
                            }
                        }
                        else
                        {
                            // Add the email addresses that are yet not assigned
                            var newEmails = groupDetails.ExchSyncCalEmails.Where(t => !emailAddresses.Any(e => e.Email == t.Trim())).ToList();

                            // New addresses are matched after trimming, so an entry with
                            // surrounding spaces matches its stored trimmed form and adds nothing.
                            foreach (var newEmail in newEmails)
                            {
                                group.tblEMAIL.Add(new tblEMAIL { Name = string.Empty, Email = newEmail.Trim(), eMailAddressType = (int)EAddressType.ExchSyncPrivate });
                            }

                            // Delete already assigned mail addresses if they are not assigned any more
                            var deleteEmails = emailAddresses.Where(t => !groupDetails.ExchSyncCalEmails.Contains(t.Email)).ToList();

                            // Stored addresses that are not in the submitted list are marked
                            // deleted and disappear on the final save. This comparison uses the
                            // submitted entries as sent.
                            foreach (var deleteEmail in deleteEmails)
                            {
                                timecardDB.Entry(deleteEmail).State = EntityState.Deleted;
                            }
                        }
                    }
                }
                else // delete all email addresses
                {
                    // A null or empty list removes every ExchSyncPrivate address of the
                    // department.
                    var deleteEmails = group.tblEMAIL.Where(t => t.eMailAddressType.GetValueOrDefault() == (int)EAddressType.ExchSyncPrivate).ToList();

                    foreach (var deleteEmail in deleteEmails)
                    {
                        timecardDB.Entry(deleteEmail).State = EntityState.Deleted;
                    }
                }
            }

            // Exchange Synchronization Settings - Calendar
            if (changeExSyncCalCalendar)
            {
                // Check if one calendar address is input or calendar is deleted
                if (groupDetails.ExchSyncCalCalendars != null && groupDetails.ExchSyncCalCalendars.Count > 0)
                {
                    // If no calendar address is input, go ahead and ignore the calendar entry
                    if (!groupDetails.ExchSyncCalCalendars[0].Equals(""))
                    {
                        // Calendar addresses follow the same rules as the email section, limited
                        // to the ExchSync calendar type: skip on a leading empty entry, add all
                        // when none are stored, otherwise add missing trimmed entries and delete
                        // those no longer listed.
                        var calendarAddresses = group.tblCALENDAR_ADDRESS.Where(t => t.eCalendarAddressType.GetValueOrDefault() == (int)ECalendarAddressType.ExchSync).ToList();

                        // Check if no calendar address currently exists for exchange synchronization
                        if (calendarAddresses.Count == 0)
                        {
                            foreach (var newCalendar in groupDetails.ExchSyncCalCalendars)
                            {
                                group.tblCALENDAR_ADDRESS.Add(new tblCALENDAR_ADDRESS { CalendarAddress = newCalendar.Trim(), eCalendarAddressType = (int)ECalendarAddressType.ExchSync });
                            }
                        }
                        else
                        {
                            // Add the calendar addresses that are yet not assigned
                            var newCalendars = groupDetails.ExchSyncCalCalendars.Where(t => !calendarAddresses.Any(e => e.CalendarAddress == t.Trim())).ToList();

                            foreach (var newCalendar in newCalendars)
                            {
                                group.tblCALENDAR_ADDRESS.Add(new tblCALENDAR_ADDRESS { CalendarAddress = newCalendar.Trim(), eCalendarAddressType = (int)ECalendarAddressType.ExchSync });
                            }

                            // Delete already assigned mail addresses if they are not assigned any more
                            var deleteCalendars = calendarAddresses.Where(t => !groupDetails.ExchSyncCalCalendars.Contains(t.CalendarAddress)).ToList();

                            foreach (var deleteCalendar in deleteCalendars)
                            {
                                timecardDB.Entry(deleteCalendar).State = EntityState.Deleted;
                            }
                        }
                    }
                }
                else // delete all calendar addresses
                {
                    // A null or empty calendar list removes every ExchSync calendar address of the
                    // department.
                    var deleteCalendars = group.tblCALENDAR_ADDRESS.Where(t => t.eCalendarAddressType.GetValueOrDefault() == (int)ECalendarAddressType.ExchSync).ToList();

                    foreach (var deleteCalendar in deleteCalendars)
                    {
                        timecardDB.Entry(deleteCalendar).State = EntityState.Deleted;
                    }
                }
            }

            // change group leaders list
            if (changeDepartmentLeaders)
            {
                if (groupDetails.GroupLeaders != null)
                {
                    // Add the group leaders that are yet not assigned
                    var tlist = groupDetails.GroupLeaders;

                    if (tlist != null)
                    {
                        foreach (var id in tlist)
                        {
                            var personId = id;

                            // A leader row is added only when the person has no leader row for
                            // this department yet. Non-leader memberships of the same person are
                            // not consulted, so a member can also be a leader.
                            if (!group.ltblPERSON_GROUPS.Where(s => s.refPerson == personId && s.refGroup == group.Id && s.Leader).Select(p => p.refPerson).Any())
                            {
                                var pgNew = new ltblPERSON_GROUPS
                                {
                                    refGroup = group.Id,
                                    refPerson = personId,
                                    Leader = true,
                                    IsDefault = false,
                                };

                                // The row goes into the context set with refGroup set explicitly.
                                // The department id is known here even for a new department,
                                // because that record was saved once already.
                                timecardDB.ltblPERSON_GROUPS.Add(pgNew);
                            }
                        }
                    }
                }

                // Existing leader rows whose person is not in the submitted list are deleted, and
                // a null GroupLeaders list leaves leaderList empty, which removes every leader.
                // Rows just added above belong to listed persons, so they are never deleted here.
                var pgList = group.ltblPERSON_GROUPS.Where(s => s.refGroup == group.Id && s.Leader).ToList();
                var leaderList = new List<int>();

                if (groupDetails.GroupLeaders != null)
                {
                    leaderList = groupDetails.GroupLeaders;
                }

                foreach (var pgDelInfo in pgList)
                {
                    // Delete the group leaders that are not assigned any more
                    if (!leaderList.Contains(pgDelInfo.refPerson))
                    {
                        timecardDB.Entry(pgDelInfo).State = EntityState.Deleted;
                    }
                }
            }

            // change time recording profile, main supervisor(r's), holidays, holiday from, calculation templates
            if (changeButtonCalc)
            {
                // Only the first of the department's tblTREC_PROFILE rows is used.
                var pgCurrent = group.tblTREC_PROFILE.FirstOrDefault();

                if (groupDetails.HasTrProfile)
                {
                    // if no department has been chosen, use this one
                    if (groupDetails.TimeRecording.Supervisor1Department == 0)
                    {
                        // A supervisor department of 0 means none was chosen and is replaced by
                        // this department's id. The submitted model is changed in place before it
                        // is passed on.
                        groupDetails.TimeRecording.Supervisor1Department = group.Id;
                    }

                    if (groupDetails.TimeRecording.Supervisor2Department == 0)
                    {
                        groupDetails.TimeRecording.Supervisor2Department = group.Id;
                    }

                    if (groupDetails.TimeRecording.Supervisor3Department == 0)
                    {
                        groupDetails.TimeRecording.Supervisor3Department = group.Id;
                    }

                    if (pgCurrent == null)
                    {
                        // A missing profile is created for this department with no person, and
                        // SetTimeRecordingProfile fills it next.
                        pgCurrent = new tblTREC_PROFILE { refGroup = group.Id, refPerson = null };
                        group.tblTREC_PROFILE.Add(pgCurrent);
                    }

                    try
                    {
                        // Any exception from the profile update becomes code 13 with the
                        // exception's message, and a new department is removed again.
                        TimerecordingController.SetTimeRecordingProfile(timecardDB, pgCurrent, groupDetails.TimeRecording);
                    }
                    catch (Exception ex)
                    {
                        // Remove newly created group, if there was any, since it cannot be stored.
                        if (wasGroupCreated)
                        {
                            this.RemoveNewDepartment(group);
                        }

                        // Set error message if any other error message hasn't been set before.
                        if (result.Code == 0)
                        {
                            result.Code = 13;
                            result.Text = ex.Message;
                        }

                        // Return with JSON formatted text
                        return this.Content(JsonConvert.SerializeObject(result), "application/json");
                    }
                }
                else
                {
                    // Turning the profile off is refused with code 14 while the department is used
                    // by non-leader members, supervisors or application groups; otherwise the
                    // stored profile is marked deleted. If no profile is stored, nothing happens.
                    var hasDefaultMembership = group != null && (group.ltblPERSON_GROUPS.Where(t => !t.Leader).Any() || group.tblSUPERVISOR.Any() || group.ltblPERSON_APPLICATIONGROUPS.Any());

                    if (pgCurrent != null)
                    {
                        if (hasDefaultMembership)
                        {
                            if (result.Code == 0)
                            {
                                result.Code = 14;
                                result.Text = Group.Group.TrecMustNotBeDeleted;
                            }

                            return this.Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                        else
                        {
                            timecardDB.Entry(pgCurrent).State = EntityState.Deleted;
                        }
                    }
                }
            }
            // Message profiles are written per category, each only when its flag is set.
            // GetValueOrDefault turns a null profile id into 0, which ChangeMessageProfile treats
            // as removing the department's own setting for that category.
            try
            {
                // change button message profile - absence app features - create
                if (changeAbsAppCreate)
                {
                    // check if changed
                    var msgProfileId = groupDetails.TimeRecording.MessageProfileIdAbsAppCreate;
                    this.ChangeMessageProfile(msgProfileId.GetValueOrDefault(), group.Id, (int)NotificationExt.AbsAppCreate);
                }

                // change button message profile - absence app features - create reminder
                if (changeAbsAppCreateReminder)
                {
                    // check if changed
                    var msgProfileId = groupDetails.TimeRecording.MessageProfileIdAbsAppCreateReminder;
                    this.ChangeMessageProfile(msgProfileId.GetValueOrDefault(), group.Id, (int)NotificationExt.AbsAppCreateReminder);
                }

                // change button message profile - absence app features - approve
                if (changeAbsAppApprove)
                {
                    // check if changed
                    var msgProfileId = groupDetails.TimeRecording.MessageProfileIdAbsAppApprove;
                    this.ChangeMessageProfile(msgProfileId.GetValueOrDefault(), group.Id, (int)NotificationExt.AbsAppApprove);
                }

                // change button message profile - absence app features - reject
                if (changeAbsAppReject)
                {
                    // check if changed
                    var msgProfileId = groupDetails.TimeRecording.MessageProfileIdAbsAppReject;
                    this.ChangeMessageProfile(msgProfileId.GetValueOrDefault(), group.Id, (int)NotificationExt.AbsAppReject);
                }

                // change button message profile - inconsistent
                if (changeMessageProfileIdInconsistent)
                {
                    // check if changed
                    var msgProfileId = groupDetails.TimeRecording.MessageProfileIdInconsistent;
                    this.ChangeMessageProfile(msgProfileId.GetValueOrDefault(), group.Id, (int)NotificationExt.Inconsistent);
                }

                // change button message profile - absence app features - next supervisor
                if (changeAbsAppNextSupervisor)
                {
                    // check if changed
                    var msgProfileId = groupDetails.TimeRecording.MessageProfileIdAbsAppNextSupervisor;

                    this.ChangeMessageProfile(msgProfileId.GetValueOrDefault(), group.Id, (int)NotificationExt.AbsAppNextSupervisor);
                }

                // change button message profile - absence app features - next supervisor reminder
                if (changeAbsAppNextSupervisorReminder)
                {
                    // check if changed
                    var msgProfileId = groupDetails.TimeRecording.MessageProfileIdAbsAppNextSupervisorReminder;
                    this.ChangeMessageProfile(msgProfileId.GetValueOrDefault(), group.Id, (int)NotificationExt.AbsAppNextSupervisorReminder);
                }

                // change button message profile - notifications
                if (changeAbsAppNotifications)
                {
                    // check if changed
                    var msgProfileId = groupDetails.TimeRecording.MessageProfileIdNotifications;
                    this.ChangeMessageProfile(msgProfileId.GetValueOrDefault(), group.Id, (int)NotificationExt.Notifications);
                }
            }
            catch (Exception ex)
            {
                // A failure here records code 13 but does not return, so the changes collected so
                // far are still saved below.
                if (result.Code == 0)
                {
                    result.Code = 13;
                    result.Text = ex.Message;
                }
            }

            // Save all collected changes
            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Einfügen oder Ändern der Abteilung", true);

            // Return resultant department (update or new)
            result.Id = group.Id;

            // result.Id carries the database id, so for a new department the caller receives the
            // id assigned by the first save.
            return this.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Remove dummy group record from context.
        /// </summary>
        /// <param name="group">tblGROUP</param>
        private void RemoveNewDepartment(tblGROUP group)
        {
            // Removes the just-created record and saves at once. SaveChanges on the shared context
            // writes every pending change, not only this removal.
            timecardDB.tblGROUP.Remove(group);

            var result = new ErrorResultView
            {
                Code = 0,
                Text = "dummy",
            };
            // The save reports into its own local ErrorResultView, so its outcome does not reach
            // the result that Change returns.
            DbHelper.SaveChanges(timecardDB, result, "delete", true);
        }

        /// <summary>
        /// Update message profiles
        /// </summary>
        /// <param name="selectedProfileID">SelectedProfileID</param>
        /// <param name="groupId">GroupId</param>
        /// <param name="category">Category</param>
        private void ChangeMessageProfile(int selectedProfileID, int groupId, int category)
        {
            // check if department profile already exits
            var departmentProfile = timecardDB.ltblGROUP_MESSAGEPROFILE.Where(x => x.refGroup == groupId && x.Category == category).FirstOrDefault();

            // A positive id sets the category: an existing row with a different profile is removed
            // and a new row is added, a matching row is left alone, and a missing row is added.
            // Zero or a negative id deletes any existing row. Example: stored 5, selected 8, row
            // replaced with 8; selected 0, row removed.
            if (selectedProfileID > 0)
            {
                //Update or insert
                if (departmentProfile != null)
                {
                    if (departmentProfile.refMessageProfile != selectedProfileID)
                    {
                        timecardDB.ltblGROUP_MESSAGEPROFILE.Remove(departmentProfile);

                        var department = new ltblGROUP_MESSAGEPROFILE();
                        department.refGroup = groupId;
                        department.refMessageProfile = selectedProfileID;
                        department.Category = category;

                        timecardDB.ltblGROUP_MESSAGEPROFILE.Add(department);
                    }
                }
                else
                {
                    // Insert: Is shown with default message profile, but no entry in the department table
                    var department = new ltblGROUP_MESSAGEPROFILE();
                    department.refGroup = groupId;
                    department.refMessageProfile = selectedProfileID;
                    department.Category = category;

                    timecardDB.ltblGROUP_MESSAGEPROFILE.Add(department);
                }
            }
            else if (departmentProfile != null)
            {
                // Delete: Not shown with default profile and no entry in the department table
                timecardDB.ltblGROUP_MESSAGEPROFILE.Remove(departmentProfile);
            }
        }

        /// <summary>
        /// Delete given department.
        /// </summary>
        /// <param name="Id">Department's Id</param>
        /// <returns>Content with ErrorResultView</returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Department, Operations = Operation.Delete, Order = 0)]
        public ActionResult Delete(int Id)
        {
            var result = new ErrorResultView
            {
                Code = 0,
                Text = "Die ausgewählte Abteilung wurde gelöscht.",
            };

            // An id that is neither tracked nor in the database gives code 11.
            var department = timecardDB.tblGROUP.Find(Id);

            // If group to be deleted doesn't exist anymore, inform user.
            if (department == null)
            {
                result.Code = 11;
                result.Text = "Zu löschende Abteilung existiert nicht mehr.";

                return this.Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // Otherwise delete group and all reference records from assigned persons...
            // ... but ignore default groups (is leader set to false)
            if (department.ltblPERSON_GROUPS.Where(t => !t.Leader).Any())
            {
                // Any non-leader membership, default or not, blocks deletion with code 10; leader
                // rows alone do not block it.
                result.Code = 10;
                result.Text = "Die zu löschende Abteilung wird verwendet und kann daher nicht gelöscht werden.";
            }
            else if (department.tblSUPERVISOR.Any() || department.ltblPERSON_APPLICATIONGROUPS.Any())
            {
                // Deletion not allowed if department is supervisor in absence application
                result.Code = 12;
                result.Text = "Die zu löschende Abteilung wird verwendet und kann daher nicht gelöscht werden.";
            }
            else
            {
                // Remove group members
                var pgList = timecardDB.ltblPERSON_GROUPS.Where(t => t.refGroup == department.Id).ToList();

                // At this point only leader rows can remain. They are removed together with the
                // department's Exchange sync email and calendar rows, so these tables keep no rows
                // pointing at the deleted department.
                foreach (var pg in pgList)
                {
                    timecardDB.ltblPERSON_GROUPS.Remove(pg);
                }

                // Remove eMail for exchange syncronization
                var eMailEntries = timecardDB.tblEMAIL.Where(t => t.refGroup == department.Id).ToList();

                foreach (var eMailEntry in eMailEntries)
                {
                    timecardDB.tblEMAIL.Remove(eMailEntry);
                }

                // Remove calendar address for exchange syncronization
                var calendarEntries = timecardDB.tblCALENDAR_ADDRESS.Where(t => t.refGroup == department.Id).ToList();

                foreach (var calendarEntry in calendarEntries)
                {
                    timecardDB.tblCALENDAR_ADDRESS.Remove(calendarEntry);
                }

                timecardDB.Entry(department).State = EntityState.Deleted;

                // One save deletes the department and all the collected rows together, and any
                // failure details go into result.
                DbHelper.SaveChanges(timecardDB, result, "Fehler beim Löschen der Abteilung", true);
            }

            return this.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Check hierarchy: Test if selected group will be root then.
        /// </summary>
        /// <param name="Id">Department's Id</param>
        /// <param name="parentId">Parent's Id</param>
        /// <returns>Content with ErrorResult</returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Department, Operations = Operation.View, Order = 0)]
        public ActionResult CheckHierarchy(int Id, int? parentId)
        {
            var result = new ErrorResultView
            {
                Code = 0,
                Text = "Parent department is allowed.",
            };

            // Runs the same upward walk as Change, but only reads. It answers code 1 when parentId
            // is the department itself or one of its descendants. A null parentId, or a walk that
            // ends at a top-level department or an unknown id, gives code 0.
            if (parentId.HasValue)
            {
                var pId = parentId.Value;

                // Example: 2 is under 1 and 3 is under 2. Id 1 with parentId 3 visits 3, 2, 1 and
                // reports code 1. Id 3 with parentId 1 visits only 1 and passes.
                while (pId > 0 && timecardDB.tblGROUP.Find(pId) != null)
                {
                    if (pId == Id)
                    {
                        result.Code = 1;
                        result.Text = "Die übergeordnete Abteilung kann nicht selbst die Abteilung oder eine untergeordnete Abteilung sein.";

                        return this.Content(JsonConvert.SerializeObject(result), "application/json");
                    }

                    var parent = timecardDB.tblGROUP.Find(pId).tblGROUP1.FirstOrDefault();

                    if (parent == null)
                    {
                        pId = 0;
                    }
                    else
                    {
                        pId = parent.Id;
                    }
                }
            }

            return this.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Set department filter. The list of marked departments is used in the module Absence Application.
        /// </summary>
        /// <param name="departments">DepartmentFilterView</param>
        /// <returns>Content with ErrorResultView</returns>
        [HttpPost]
        public ActionResult SetFilter(DepartmentFilterView departments)
        {
            var result = new ErrorResultView
            {
                Code = 0,
                Text = "Abteilungsfilter wurde neu gesetzt.",
            };

            // The filter is stored per current person and module under the key that GetDepartments
            // reads, and the settings row is created on first use.
            var cPersonId = DbHelper.GetCurrentPersonId(timecardDB);
            // Each distinct module value gets its own key, and so its own independent selection.
            var filterKey = "timecard.user.filter.departments." + departments.Module;
            var entry = timecardDB.tblUSERSETTINGS.Where(t => t.Key == filterKey && t.refPerson == cPersonId).FirstOrDefault();
            if (entry == null)
            {
                entry = new tblUSERSETTINGS
                {
                    Key = filterKey,
                    refPerson = cPersonId,
                };
                timecardDB.tblUSERSETTINGS.Add(entry);
            }

            // Check for unselected departments...
            if ((departments.SelectedDepartments == null) || (departments.SelectedDepartments.Length == 0))
            {
                // A missing or empty selection stores null, which GetDepartments treats as having
                // no filter, so every department is selected again.
                entry.StringValue = null;
            }
            else
            {
                // ... and convert selected ID array to string.
                var sDepartments = string.Empty;
                // Ids are joined with commas in the order given: [4, 7, 12] becomes "4,7,12".
                foreach (var departmentId in departments.SelectedDepartments)
                {
                    if (sDepartments.Length > 0)
                    {
                        sDepartments += ",";
                    }

                    sDepartments += departmentId.ToString();
                }

                entry.StringValue = sDepartments;
            }

            // The new row or the changed value is written here, and any errors are reported
            // through result.
            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Setzen des geänderten Abteilungsfilters", true);

            return this.Content(JsonConvert.SerializeObject(result), "application/json");
        }
    }
}
