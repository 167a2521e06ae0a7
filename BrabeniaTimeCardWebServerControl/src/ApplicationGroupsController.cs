/*
 * Serves the application group admin page and its JSON endpoints. Application groups are active,
 * non-generated groups that are not departments, each with up to six supervisor slots and a
 * message profile per category. Index renders the page with the supervisor choice lists, and
 * GetApplicationGroups and GetGroupsToAdd feed DevExtreme data sources. GetDetails gathers one
 * group's settings into an ApplicationGroupDetailsView, and Change writes that view back, with
 * changeMessageProfile handling each category. A group is listed as an application group once it
 * has a row in ltblPERSON_MESSAGEPROFILE, so Change makes it one and Delete removes it. All
 * actions share the timecardDB context from TcDbController, and Change and Delete persist their
 * staged changes through DbHelper.SaveChanges.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.ApplicationGroups;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    using ApplicationGroups = Brabenia.TimeCard.ApplicationGroups.ApplicationGroups;
    using Timerecording = Brabenia.TimeCard.Timerecording.Timerecording;

    /// <summary>
    /// Every action is guarded by TcUserAuthorizationFilter on MANAGE_APPLICATION_GROUPS with the
    /// operation it needs: READ for Index and the three query actions, UPDATE for Change and DELETE
    /// for Delete.
    /// </summary>
    public class ApplicationGroupsController : TcDbController
    {
        // GET: ApplicationGroups
        [TcUserAuthorizationFilter(Function = Function.MANAGE_APPLICATION_GROUPS, Operations = Operation.READ, Order = 0)]
        public ActionResult Index(int? id)
        {
            //this controlls which item is marked in the main navigation menu on the left
            ViewBag.PageName = ApplicationGroups.ApplicationGroupsPage;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            // Each default is the id of the message profile whose SystemDefaultProfile carries the
            // given number, 1 to 5 across these lines. FirstOrDefault yields the id type's default
            // when no profile has that mark, so the view gets that value instead of an error.
            ViewBag.DefaultCreate = (from m in timecardDB.tblMESSAGEPROFILE where m.SystemDefaultProfile.Equals(1) select m.Id).FirstOrDefault();
            ViewBag.DefaultApprove = (from m in timecardDB.tblMESSAGEPROFILE where m.SystemDefaultProfile.Equals(2) select m.Id).FirstOrDefault();
            ViewBag.DefaultReject = (from m in timecardDB.tblMESSAGEPROFILE where m.SystemDefaultProfile.Equals(3) select m.Id).FirstOrDefault();
            ViewBag.DefaultNext = (from m in timecardDB.tblMESSAGEPROFILE where m.SystemDefaultProfile.Equals(4) select m.Id).FirstOrDefault();
            ViewBag.DefaultInco = (from m in timecardDB.tblMESSAGEPROFILE where m.SystemDefaultProfile.Equals(5) select m.Id).FirstOrDefault();
            ViewBag.DefaultNotifications = (from m in timecardDB.tblMESSAGEPROFILE where m.SystemDefaultProfile.Equals(5) select m.Id).FirstOrDefault();

            // The Webclient kept in session answers whether the current user may also delete. The
            // view receives the answer as IsDeleteAllowed, while the Delete action still checks
            // DELETE through its own filter.
            Webclient wc = HttpContext.Session["Webclient"] as Webclient;
            ViewBag.IsDeleteAllowed = wc.IsFunctionAllowed(Function.MANAGE_APPLICATION_GROUPS, Operation.DELETE);
            // Id stays -1 when the request carries no id. Otherwise it holds the requested group
            // id for the view.
            ViewBag.Id = -1;
            if(id != null)
            {
                ViewBag.Id = id.Value;
            }
            // Only the three supervisor choice lists are filled on this PersonUIView before it is
            // passed to the view.
            PersonUIView view = new PersonUIView();
            // These are groups that have at least one leader and are selectable as supervisor
            // groups. Distinct over the anonymous projection yields each group once. The final
            // projection keeps only id and name.
            view.SupervisorGroups = (from grou in timecardDB.tblGROUP.AsNoTracking() join pgrou in timecardDB.ltblPERSON_GROUPS on grou.Id equals pgrou.refGroup where grou.Department == false && grou.Generated == false && grou.Active == true && pgrou.Leader == true select new { Id = grou.Id, Name = grou.Name, Department = grou.Department, Active = grou.Active, Generated = grou.Generated, Leader = pgrou.Leader }).Distinct().OrderBy(t => t.Name).Select(t => new SimpleListView { Id = t.Id, Name = t.Name }).ToArray();
            // Same query as the supervisor groups above but for departments: active, non-generated
            // departments with at least one leader membership, deduplicated and ordered by name.
            view.SupervisorDepartments = (from grou in timecardDB.tblGROUP.AsNoTracking() join pgrou in timecardDB.ltblPERSON_GROUPS on grou.Id equals pgrou.refGroup where grou.Department == true && grou.Generated == false && grou.Active == true && pgrou.Leader == true select new { Id = grou.Id, Name = grou.Name, Department = grou.Department, Active = grou.Active, Generated = grou.Generated, Leader = pgrou.Leader }).Distinct().OrderBy(t => t.Name).Select(t => new SimpleListView { Id = t.Id, Name = t.Name }).ToArray();
            // Supervisor persons are all persons that are neither deleted nor hidden. They are
            // sorted by surname, then first name, and each display name is built in the query as
            // "Surname, Firstname".
            view.SupervisorPersons = (from t in timecardDB.tblPERSON where t.Deleted == false && t.Hidden == false orderby t.Surname, t.Firstname select new SimpleListView() { Id = t.Id, Name = t.Surname + ", " + t.Firstname }).ToArray();
            return View(view);
        }

        /// <summary>
        /// The list is built from the group references in ltblPERSON_MESSAGEPROFILE rather than
        /// from tblGROUP, so a group appears only after it has at least one message profile row.
        /// DataSourceLoader then applies the grid's paging, sorting and filtering to the resulting
        /// in-memory list.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.MANAGE_APPLICATION_GROUPS, Operations = Operation.READ, Order = 0)]
        public ActionResult GetApplicationGroups(DataSourceLoadOptions loadOptions)
        {
            // newGroupList holds the ids already added, so a group with several message profile
            // rows yields one GroupView. An id whose lookup returned null is not recorded, so it
            // is looked up again for each further row that references it.
            List<int> newGroupList = new List<int>();
            List<GroupView> groups = new List<GroupView>();

            // Rows tied to a person instead of a group have a null refGroup and are left out by
            // this filter, which is what allows refGroup.Value to be read below.
            foreach(ltblPERSON_MESSAGEPROFILE pmGroup in timecardDB.ltblPERSON_MESSAGEPROFILE.Where(t => t.refGroup != null))
            {
                if (!newGroupList.Contains(pmGroup.refGroup.Value))
                {
                    // Generated groups and departments are skipped here, so profile rows on them
                    // never make a group appear. Inactive groups pass this step and are dropped by
                    // the IsActive filter at the end.
                    tblGROUP group = timecardDB.tblGROUP.Where(t => t.Id == pmGroup.refGroup.Value && t.Generated == false && t.Department == false).FirstOrDefault();
                    if(group != null)
                    {
                        newGroupList.Add(group.Id);
                        // Each group becomes a node with ParentId 0 and Expanded false. IsActive
                        // carries the group's Active flag so the final query can filter on it.
                        GroupView newGroup = new GroupView() { Id = group.Id, Name = group.Name, ParentId = 0, Expanded = false, IsActive = group.Active };
                        groups.Add(newGroup);
                    }
                }
            }

            // The inactive filter runs on the in-memory list before DataSourceLoader.Load applies
            // the load options. The result is serialized with Json.NET and returned as
            // application/json content.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(from t in groups where t.IsActive == true select t, loadOptions)), "application/json");

        }

        /// <summary>
        /// Returns all settings of one application group as JSON: its id and name, whether persons
        /// use it and which of them have open requests, the six supervisor slots, and the message
        /// profile id for each category.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.MANAGE_APPLICATION_GROUPS, Operations = Operation.READ, Order = 0)]
        [HttpGet]
        public ActionResult GetDetails(int Id)
        {
            // The initial values stand for unset: Id -1 and an empty name if no group matches,
            // type 0 and -1 for each supervisor department, group and person, and 0 for each
            // message profile id. When the form sends a 0 back, changeMessageProfile treats it as
            // no profile and removes that category's row.
            ApplicationGroupDetailsView vg = new ApplicationGroupDetailsView() { Id = -1, Name = string.Empty, IsUsed = false, HasOpenRequests = false, PersonsWithRequest = string.Empty,
                Supervisor1Used = false, Supervisor1Type = 0, Supervisor1Department = -1, Supervisor1Group = -1, Supervisor1Person = -1, Supervisor1Global = false,
                Supervisor2Used = false, Supervisor2Type = 0, Supervisor2Department = -1, Supervisor2Group = -1, Supervisor2Person = -1, Supervisor2Global = false,
                Supervisor3Used = false, Supervisor3Type = 0, Supervisor3Department = -1, Supervisor3Group = -1, Supervisor3Person = -1, Supervisor3Global = false,
                Supervisor4Used = false, Supervisor4Type = 0, Supervisor4Department = -1, Supervisor4Group = -1, Supervisor4Person = -1, Supervisor4Global = false,
                Supervisor5Used = false, Supervisor5Type = 0, Supervisor5Department = -1, Supervisor5Group = -1, Supervisor5Person = -1, Supervisor5Global = false,
                Supervisor6Used = false, Supervisor6Type = 0, Supervisor6Department = -1, Supervisor6Group = -1, Supervisor6Person = -1, Supervisor6Global = false,
                MessageProfileIdAbsAppCreate = 0, MessageProfileIdAbsAppCreateReminder = 0, MessageProfileIdAbsAppApprove = 0, MessageProfileIdAbsAppReject = 0, MessageProfileIdInconsistent = 0,
                MessageProfileIdAbsAppNextSupervisor = 0, MessageProfileIdAbsAppNextSupervisorReminder = 0,
                MessageProfileIdCorrAppCreate = 0, MessageProfileIdCorrAppCreateReminder = 0, MessageProfileIdCorrAppApprove = 0, MessageProfileIdCorrAppReject = 0, MessageProfileIdCorrAppNextSupervisor = 0,
                MessageProfileIdCorrAppNextSupervisorReminder = 0,
                MessageProfileIdNotifications = 0
            };
            // Id and name are copied only when the group exists. The queries below still use the
            // requested Id, so an unknown Id returns Id -1 together with any rows that reference
            // that number.
            var group = timecardDB.tblGROUP.Where(t => t.Id == Id).FirstOrDefault();
            if(group != null)
            {
                vg.Id = group.Id;
                vg.Name = group.Name;
            }
            // IsUsed is true when at least one person is assigned to this group in
            // ltblPERSON_APPLICATIONGROUPS.
            vg.IsUsed = timecardDB.ltblPERSON_APPLICATIONGROUPS.Where(t => t.refGroup == Id).Any();
            if (vg.IsUsed)
            {
                // For each assigned person, an unfinished tblCORRAPP entry or any row in
                // viewABSAPP_ALL_WITH_NOT_FINISHED counts as an open request. The person's name is
                // then appended as "Firstname Surname", separated by ", ", so two such persons
                // give "First1 Sur1, First2 Sur2".
                foreach (var refPerson in timecardDB.ltblPERSON_APPLICATIONGROUPS.Where(t => t.refGroup == Id).Select(t => t.refPerson))
                {
                    if (timecardDB.tblCORRAPP.Where(t => t.Finished == false && t.refPerson == refPerson).Any() || timecardDB.viewABSAPP_ALL_WITH_NOT_FINISHED.Where(t => t.refPerson == refPerson).Any())
                    {
                        // The comma is added only when the list already has text, so the first
                        // name has no leading separator.
                        var person = timecardDB.tblPERSON.Where(t => t.Id == refPerson).FirstOrDefault();
                        if (person != null)
                        {
                            if (!string.IsNullOrEmpty(vg.PersonsWithRequest))
                            {
                                vg.PersonsWithRequest += ", ";
                            }
                            vg.PersonsWithRequest += person.Firstname + " " + person.Surname;
                        }
                        // HasOpenRequests is set even when the person row is not found, so the
                        // flag can be true while PersonsWithRequest leaves that person out.
                        vg.HasOpenRequests = true;
                    }
                }
            }
            // Each tblSUPERVISOR row of the group fills one slot chosen by ValidationQueueNo: 0 to
            // 5 map to Supervisor1 to Supervisor6, and other numbers are ignored. If two rows
            // share a number, the later one in enumeration overwrites the fields it sets.
            foreach(tblSUPERVISOR supervisor in timecardDB.tblSUPERVISOR.Where(t => t.refApplGroup == Id))
            {
                switch(supervisor.ValidationQueueNo)
                {
                    case 0:
                        vg.Supervisor1Used = true;
                        // eType 1, 2 and 3 become the view types 0, 1 and 2, the reverse of what
                        // Change stores. For eType 1, a missing refGroup shows as department 0
                        // rather than -1.
                        if (supervisor.eType == 1){ vg.Supervisor1Type = 0; vg.Supervisor1Department = supervisor.refGroup.HasValue ? supervisor.refGroup.Value : 0; }
                        if (supervisor.eType == 2){ vg.Supervisor1Type = 1; vg.Supervisor1Group = supervisor.refGroup.Value; }
                        if (supervisor.eType == 3){ vg.Supervisor1Type = 2; vg.Supervisor1Person = supervisor.refPerson.Value; }
                        // GlobalValidation is copied whatever the type. A row whose eType is
                        // outside 1 to 3 leaves its slot marked used, with type 0 and the -1
                        // defaults.
                        vg.Supervisor1Global = supervisor.GlobalValidation;
                        break;
                    case 1:
                        vg.Supervisor2Used = true;
                        if (supervisor.eType == 1) { vg.Supervisor2Type = 0; vg.Supervisor2Department = supervisor.refGroup.HasValue ? supervisor.refGroup.Value : 0; }
                        if (supervisor.eType == 2) { vg.Supervisor2Type = 1; vg.Supervisor2Group = supervisor.refGroup.Value; }
                        if (supervisor.eType == 3) { vg.Supervisor2Type = 2; vg.Supervisor2Person = supervisor.refPerson.Value; }
                        vg.Supervisor2Global = supervisor.GlobalValidation;
                        break;
                    // For example, a row with ValidationQueueNo 2 and eType 3 sets
                    // Supervisor3Used, Supervisor3Type 2 and Supervisor3Person from its refPerson.
                    case 2:
                        vg.Supervisor3Used = true;
                        if (supervisor.eType == 1) { vg.Supervisor3Type = 0; vg.Supervisor3Department = supervisor.refGroup.HasValue ? supervisor.refGroup.Value : 0; }
                        if (supervisor.eType == 2) { vg.Supervisor3Type = 1; vg.Supervisor3Group = supervisor.refGroup.Value; }
                        if (supervisor.eType == 3) { vg.Supervisor3Type = 2; vg.Supervisor3Person = supervisor.refPerson.Value; }
                        vg.Supervisor3Global = supervisor.GlobalValidation;
                        break;
                    case 3:
                        vg.Supervisor4Used = true;
                        if (supervisor.eType == 1) { vg.Supervisor4Type = 0; vg.Supervisor4Department = supervisor.refGroup.HasValue ? supervisor.refGroup.Value : 0; }
                        if (supervisor.eType == 2) { vg.Supervisor4Type = 1; vg.Supervisor4Group = supervisor.refGroup.Value; }
                        if (supervisor.eType == 3) { vg.Supervisor4Type = 2; vg.Supervisor4Person = supervisor.refPerson.Value; }
                        vg.Supervisor4Global = supervisor.GlobalValidation;
                        break;
                    case 4:
                        vg.Supervisor5Used = true;
                        if (supervisor.eType == 1) { vg.Supervisor5Type = 0; vg.Supervisor5Department = supervisor.refGroup.HasValue ? supervisor.refGroup.Value : 0; }
                        if (supervisor.eType == 2) { vg.Supervisor5Type = 1; vg.Supervisor5Group = supervisor.refGroup.Value; }
                        if (supervisor.eType == 3) { vg.Supervisor5Type = 2; vg.Supervisor5Person = supervisor.refPerson.Value; }
                        vg.Supervisor5Global = supervisor.GlobalValidation;
                        break;
                    case 5:
                        vg.Supervisor6Used = true;
                        if (supervisor.eType == 1) { vg.Supervisor6Type = 0; vg.Supervisor6Department = supervisor.refGroup.HasValue ? supervisor.refGroup.Value : 0; }
                        if (supervisor.eType == 2) { vg.Supervisor6Type = 1; vg.Supervisor6Group = supervisor.refGroup.Value; }
                        if (supervisor.eType == 3) { vg.Supervisor6Type = 2; vg.Supervisor6Person = supervisor.refPerson.Value; }
                        vg.Supervisor6Global = supervisor.GlobalValidation;
                        break;
                }
            }
            // Each profile id is read from this group's ltblPERSON_MESSAGEPROFILE row with the
            // given category number. For example, category 1 fills MessageProfileIdAbsAppCreate
            // and category 15 fills MessageProfileIdAbsAppCreateReminder. A category without a row
            // leaves the default of refMessageProfile's type.
            vg.MessageProfileIdAbsAppCreate = (from m in timecardDB.ltblPERSON_MESSAGEPROFILE where m.Category.Equals(1) && m.refGroup == Id select m.refMessageProfile).FirstOrDefault();
            vg.MessageProfileIdAbsAppCreateReminder = (from m in timecardDB.ltblPERSON_MESSAGEPROFILE where m.Category.Equals(15) && m.refGroup == Id select m.refMessageProfile).FirstOrDefault();
            vg.MessageProfileIdAbsAppApprove = (from m in timecardDB.ltblPERSON_MESSAGEPROFILE where m.Category.Equals(3) && m.refGroup == Id select m.refMessageProfile).FirstOrDefault();
            vg.MessageProfileIdAbsAppReject = (from m in timecardDB.ltblPERSON_MESSAGEPROFILE where m.Category.Equals(2) && m.refGroup == Id select m.refMessageProfile).FirstOrDefault();
            vg.MessageProfileIdInconsistent = (from m in timecardDB.ltblPERSON_MESSAGEPROFILE where m.Category.Equals(4) && m.refGroup == Id select m.refMessageProfile).FirstOrDefault();
            vg.MessageProfileIdAbsAppNextSupervisor = (from m in timecardDB.ltblPERSON_MESSAGEPROFILE where m.Category.Equals(5) && m.refGroup == Id select m.refMessageProfile).FirstOrDefault();
            vg.MessageProfileIdAbsAppNextSupervisorReminder = (from m in timecardDB.ltblPERSON_MESSAGEPROFILE where m.Category.Equals(16) && m.refGroup == Id select m.refMessageProfile).FirstOrDefault();
            vg.MessageProfileIdCorrAppCreate = (from m in timecardDB.ltblPERSON_MESSAGEPROFILE where m.Category.Equals(6) && m.refGroup == Id select m.refMessageProfile).FirstOrDefault();
            vg.MessageProfileIdCorrAppCreateReminder = (from m in timecardDB.ltblPERSON_MESSAGEPROFILE where m.Category.Equals(17) && m.refGroup == Id select m.refMessageProfile).FirstOrDefault();
            vg.MessageProfileIdCorrAppApprove = (from m in timecardDB.ltblPERSON_MESSAGEPROFILE where m.Category.Equals(7) && m.refGroup == Id select m.refMessageProfile).FirstOrDefault();
            vg.MessageProfileIdCorrAppReject = (from m in timecardDB.ltblPERSON_MESSAGEPROFILE where m.Category.Equals(8) && m.refGroup == Id select m.refMessageProfile).FirstOrDefault();
            vg.MessageProfileIdCorrAppNextSupervisor = (from m in timecardDB.ltblPERSON_MESSAGEPROFILE where m.Category.Equals(9) && m.refGroup == Id select m.refMessageProfile).FirstOrDefault();
            vg.MessageProfileIdCorrAppNextSupervisorReminder = (from m in timecardDB.ltblPERSON_MESSAGEPROFILE where m.Category.Equals(18) && m.refGroup == Id select m.refMessageProfile).FirstOrDefault();
            // These category numbers must match the ones Change passes to changeMessageProfile, or
            // a saved profile would be read back into a different field.
            vg.MessageProfileIdNotifications = (from m in timecardDB.ltblPERSON_MESSAGEPROFILE where m.Category.Equals(10) && m.refGroup == Id select m.refMessageProfile).FirstOrDefault();
            return Content(JsonConvert.SerializeObject(vg), "application/json");
        }        

        /// <summary>
        /// Validates the target group, then updates, creates or deletes its six tblSUPERVISOR rows
        /// and brings each message profile category in line with the posted ids. Everything is
        /// saved in a single DbHelper.SaveChanges call at the end. An invalid group returns code
        /// 2001 before anything is staged, and an invalid supervisor group or person throws out of
        /// the action before the save.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.MANAGE_APPLICATION_GROUPS, Operations = Operation.UPDATE, Order = 0)]
        [HttpPost]
        public ActionResult Change(ApplicationGroupDetailsView appGroupDetails)
        {
            // error starts as success with code 0 and carries the group's id back to the client.
            // Later steps overwrite its code and text, and it is passed to DbHelper.SaveChanges
            // with the action's error text.
            ErrorResultView error = new ErrorResultView() { Code = 0, Text = ApplicationGroups.ApplicationGroupChanged, Id = appGroupDetails.Id };
            // Only active groups that are not departments can be changed. Any other id returns
            // code 2001 with ErrorGroupNotExisting, and nothing is staged.
            if (!timecardDB.tblGROUP.Where(t => t.Id == appGroupDetails.Id && t.Active == true && t.Department == false).Any())
            {
                error.Code = 2001;
                error.Text = ApplicationGroups.ErrorGroupNotExisting;
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }
            // If the group has no message profile row yet, it is not listed by
            // GetApplicationGroups. This save therefore reports it as added rather than changed.
            if (!timecardDB.ltblPERSON_MESSAGEPROFILE.Where(t => t.refGroup == appGroupDetails.Id).Any())
            {
                error.Text = ApplicationGroups.ApplicationGroupAdded;
            }
            // Slot 1 is the group's tblSUPERVISOR row with ValidationQueueNo 0. The blocks for
            // slots 2 to 6 below repeat the same steps for numbers 1 to 5.
            tblSUPERVISOR superVisor1 = timecardDB.tblSUPERVISOR.Where(t => t.refApplGroup == appGroupDetails.Id && t.ValidationQueueNo == 0).FirstOrDefault();
            if (appGroupDetails.Supervisor1Used)
            {
                // A used slot without a row gets a new row that is added to the context. An
                // existing row is updated in place.
                if (superVisor1 == null)
                {
                    superVisor1 = new tblSUPERVISOR() { refApplGroup = appGroupDetails.Id, ValidationQueueNo = 0 };
                    timecardDB.tblSUPERVISOR.Add(superVisor1);
                }
                // Both references are cleared before the type is applied, so a row that switches
                // type keeps no stale link. For example, switching from person to department drops
                // the old refPerson.
                superVisor1.refGroup = null;
                superVisor1.refPerson = null;
                superVisor1.GlobalValidation = appGroupDetails.Supervisor1Global;
                // Type 0 stores eType 1. The department id is kept only if it names a department;
                // otherwise refGroup stays null and eType is still set, without an error.
                if (appGroupDetails.Supervisor1Type == 0)
                {
                    if (timecardDB.tblGROUP.Where(t => t.Id == appGroupDetails.Supervisor1Department && t.Department == true).Any())
                    {
                        superVisor1.refGroup = appGroupDetails.Supervisor1Department;
                    }
                    superVisor1.eType = 1;
                }
                // Type 1 stores eType 2 with a group that is not a department. An id that matches
                // no such group throws, and nothing in this action catches it, so SaveChanges is
                // never reached.
                if (appGroupDetails.Supervisor1Type == 1)
                {
                    if (!timecardDB.tblGROUP.Where(t => t.Id == appGroupDetails.Supervisor1Group && t.Department == false).Any())
                    {
                        throw new System.Exception(Timerecording.Supervisor1 + ": " + Timerecording.SupervisorGroupExpected);
                    }
                    superVisor1.eType = 2;
                    superVisor1.refGroup = appGroupDetails.Supervisor1Group;
                }
                // Type 2 stores eType 3 with the person id, which must match an existing tblPERSON
                // row or the action throws the same way.
                if (appGroupDetails.Supervisor1Type == 2)
                {
                    if (!timecardDB.tblPERSON.Where(t => t.Id == appGroupDetails.Supervisor1Person).Any())
                    {
                        throw new System.Exception(Timerecording.Supervisor1 + ": " + Timerecording.SupervisorPersonExpected);
                    }
                    superVisor1.eType = 3;
                    superVisor1.refPerson = appGroupDetails.Supervisor1Person;
                }
            }
            else
            {
                // An unused slot removes its existing row by marking it Deleted. The deletion is
                // applied together with the other changes at SaveChanges.
                if(superVisor1 != null)
                {
                    timecardDB.Entry(superVisor1).State = EntityState.Deleted;
                }
            }
            // Slot 2, ValidationQueueNo 1, follows the same create, clear, type and delete steps
            // as slot 1.
            tblSUPERVISOR superVisor2 = timecardDB.tblSUPERVISOR.Where(t => t.refApplGroup == appGroupDetails.Id && t.ValidationQueueNo == 1).FirstOrDefault();
            if (appGroupDetails.Supervisor2Used)
            {
                if (superVisor2 == null)
                {
                    superVisor2 = new tblSUPERVISOR() { refApplGroup = appGroupDetails.Id, ValidationQueueNo = 1 };
                    timecardDB.tblSUPERVISOR.Add(superVisor2);
                }
                superVisor2.refGroup = null;
                superVisor2.refPerson = null;
                superVisor2.GlobalValidation = appGroupDetails.Supervisor2Global;
                if (appGroupDetails.Supervisor2Type == 0)
                {
                    if (timecardDB.tblGROUP.Where(t => t.Id == appGroupDetails.Supervisor2Department && t.Department == true).Any())
                    {
                        superVisor2.refGroup = appGroupDetails.Supervisor2Department;
                    }
                    superVisor2.eType = 1;
                }
                if (appGroupDetails.Supervisor2Type == 1)
                {
                    if (!timecardDB.tblGROUP.Where(t => t.Id == appGroupDetails.Supervisor2Group && t.Department == false).Any())
                    {
                        throw new System.Exception(Timerecording.Supervisor2 + ": " + Timerecording.SupervisorGroupExpected);
                    }
                    superVisor2.eType = 2;
                    superVisor2.refGroup = appGroupDetails.Supervisor2Group;
                }
                if (appGroupDetails.Supervisor2Type == 2)
                {
                    if (!timecardDB.tblPERSON.Where(t => t.Id == appGroupDetails.Supervisor2Person).Any())
                    {
                        throw new System.Exception(Timerecording.Supervisor2 + ": " + Timerecording.SupervisorPersonExpected);
                    }
                    superVisor2.eType = 3;
                    superVisor2.refPerson = appGroupDetails.Supervisor2Person;
                }
            }
            else
            {
                if (superVisor2 != null)
                {
                    timecardDB.Entry(superVisor2).State = EntityState.Deleted;
                }
            }
            // Slot 3, ValidationQueueNo 2, repeats the same steps.
            tblSUPERVISOR superVisor3 = timecardDB.tblSUPERVISOR.Where(t => t.refApplGroup == appGroupDetails.Id && t.ValidationQueueNo == 2).FirstOrDefault();
            if (appGroupDetails.Supervisor3Used)
            {
                if (superVisor3 == null)
                {
                    superVisor3 = new tblSUPERVISOR() { refApplGroup = appGroupDetails.Id, ValidationQueueNo = 2 };
                    timecardDB.tblSUPERVISOR.Add(superVisor3);
                }
                superVisor3.refGroup = null;
                superVisor3.refPerson = null;
                superVisor3.GlobalValidation = appGroupDetails.Supervisor3Global;
                if (appGroupDetails.Supervisor3Type == 0)
                {
                    if (timecardDB.tblGROUP.Where(t => t.Id == appGroupDetails.Supervisor3Department && t.Department == true).Any())
                    {
                        superVisor3.refGroup = appGroupDetails.Supervisor3Department;
                    }
                    superVisor3.eType = 1;
                }
                if (appGroupDetails.Supervisor3Type == 1)
                {
                    if (!timecardDB.tblGROUP.Where(t => t.Id == appGroupDetails.Supervisor3Group && t.Department == false).Any())
                    {
                        throw new System.Exception(Timerecording.Supervisor3 + ": " + Timerecording.SupervisorGroupExpected);
                    }
                    superVisor3.eType = 2;
                    superVisor3.refGroup = appGroupDetails.Supervisor3Group;
                }
                if (appGroupDetails.Supervisor3Type == 2)
                {
                    if (!timecardDB.tblPERSON.Where(t => t.Id == appGroupDetails.Supervisor3Person).Any())
                    {
                        throw new System.Exception(Timerecording.Supervisor3 + ": " + Timerecording.SupervisorPersonExpected);
                    }
                    superVisor3.eType = 3;
                    superVisor3.refPerson = appGroupDetails.Supervisor3Person;
                }
            }
            else
            {
                if (superVisor3 != null)
                {
                    timecardDB.Entry(superVisor3).State = EntityState.Deleted;
                }
            }
            // Slot 4, ValidationQueueNo 3, repeats the same steps.
            tblSUPERVISOR superVisor4 = timecardDB.tblSUPERVISOR.Where(t => t.refApplGroup == appGroupDetails.Id && t.ValidationQueueNo == 3).FirstOrDefault();
            if (appGroupDetails.Supervisor4Used)
            {
                if (superVisor4 == null)
                {
                    superVisor4 = new tblSUPERVISOR() { refApplGroup = appGroupDetails.Id, ValidationQueueNo = 3 };
                    timecardDB.tblSUPERVISOR.Add(superVisor4);
                }
                superVisor4.refGroup = null;
                superVisor4.refPerson = null;
                superVisor4.GlobalValidation = appGroupDetails.Supervisor4Global;
                if (appGroupDetails.Supervisor4Type == 0)
                {
                    if (timecardDB.tblGROUP.Where(t => t.Id == appGroupDetails.Supervisor4Department && t.Department == true).Any())
                    {
                        superVisor4.refGroup = appGroupDetails.Supervisor4Department;
                    }
                    superVisor4.eType = 1;
                }
                if (appGroupDetails.Supervisor4Type == 1)
                {
                    if (!timecardDB.tblGROUP.Where(t => t.Id == appGroupDetails.Supervisor4Group && t.Department == false).Any())
                    {
                        throw new System.Exception(Timerecording.Supervisor1 + ": " + Timerecording.SupervisorGroupExpected);
                    }
                    superVisor4.eType = 2;
                    superVisor4.refGroup = appGroupDetails.Supervisor4Group;
                }
                if (appGroupDetails.Supervisor4Type == 2)
                {
                    if (!timecardDB.tblPERSON.Where(t => t.Id == appGroupDetails.Supervisor4Person).Any())
                    {
                        throw new System.Exception(Timerecording.Supervisor1 + ": " + Timerecording.SupervisorPersonExpected);
                    }
                    superVisor4.eType = 3;
                    superVisor4.refPerson = appGroupDetails.Supervisor4Person;
                }
            }
            else
            {
                if (superVisor4 != null)
                {
                    timecardDB.Entry(superVisor4).State = EntityState.Deleted;
                }
            }
            // Slot 5, ValidationQueueNo 4, repeats the same steps.
            tblSUPERVISOR superVisor5 = timecardDB.tblSUPERVISOR.Where(t => t.refApplGroup == appGroupDetails.Id && t.ValidationQueueNo == 4).FirstOrDefault();
            if (appGroupDetails.Supervisor5Used)
            {
                if (superVisor5 == null)
                {
                    superVisor5 = new tblSUPERVISOR() { refApplGroup = appGroupDetails.Id, ValidationQueueNo = 4 };
                    timecardDB.tblSUPERVISOR.Add(superVisor5);
                }
                superVisor5.refGroup = null;
                superVisor5.refPerson = null;
                superVisor5.GlobalValidation = appGroupDetails.Supervisor5Global;
                if (appGroupDetails.Supervisor5Type == 0)
                {
                    if (timecardDB.tblGROUP.Where(t => t.Id == appGroupDetails.Supervisor5Department && t.Department == true).Any())
                    {
                        superVisor5.refGroup = appGroupDetails.Supervisor5Department;
                    }
                    superVisor5.eType = 1;
                }
                if (appGroupDetails.Supervisor5Type == 1)
                {
                    if (!timecardDB.tblGROUP.Where(t => t.Id == appGroupDetails.Supervisor5Group && t.Department == false).Any())
                    {
                        throw new System.Exception(Timerecording.Supervisor2 + ": " + Timerecording.SupervisorGroupExpected);
                    }
                    superVisor5.eType = 2;
                    superVisor5.refGroup = appGroupDetails.Supervisor5Group;
                }
                if (appGroupDetails.Supervisor5Type == 2)
                {
                    if (!timecardDB.tblPERSON.Where(t => t.Id == appGroupDetails.Supervisor5Person).Any())
                    {
                        throw new System.Exception(Timerecording.Supervisor2 + ": " + Timerecording.SupervisorPersonExpected);
                    }
                    superVisor5.eType = 3;
                    superVisor5.refPerson = appGroupDetails.Supervisor5Person;
                }
            }
            else
            {
                if (superVisor5 != null)
                {
                    timecardDB.Entry(superVisor5).State = EntityState.Deleted;
                }
            }
            // Slot 6, ValidationQueueNo 5, repeats the same steps.
            tblSUPERVISOR superVisor6 = timecardDB.tblSUPERVISOR.Where(t => t.refApplGroup == appGroupDetails.Id && t.ValidationQueueNo == 5).FirstOrDefault();
            if (appGroupDetails.Supervisor6Used)
            {
                if (superVisor6 == null)
                {
                    superVisor6 = new tblSUPERVISOR() { refApplGroup = appGroupDetails.Id, ValidationQueueNo = 5 };
                    timecardDB.tblSUPERVISOR.Add(superVisor6);
                }
                superVisor6.refGroup = null;
                superVisor6.refPerson = null;
                superVisor6.GlobalValidation = appGroupDetails.Supervisor6Global;
                if (appGroupDetails.Supervisor6Type == 0)
                {
                    if (timecardDB.tblGROUP.Where(t => t.Id == appGroupDetails.Supervisor6Department && t.Department == true).Any())
                    {
                        superVisor6.refGroup = appGroupDetails.Supervisor6Department;
                    }
                    superVisor6.eType = 1;
                }
                if (appGroupDetails.Supervisor6Type == 1)
                {
                    if (!timecardDB.tblGROUP.Where(t => t.Id == appGroupDetails.Supervisor6Group && t.Department == false).Any())
                    {
                        throw new System.Exception(Timerecording.Supervisor3 + ": " + Timerecording.SupervisorGroupExpected);
                    }
                    superVisor6.eType = 2;
                    superVisor6.refGroup = appGroupDetails.Supervisor6Group;
                }
                if (appGroupDetails.Supervisor6Type == 2)
                {
                    if (!timecardDB.tblPERSON.Where(t => t.Id == appGroupDetails.Supervisor6Person).Any())
                    {
                        throw new System.Exception(Timerecording.Supervisor3 + ": " + Timerecording.SupervisorPersonExpected);
                    }
                    superVisor6.eType = 3;
                    superVisor6.refPerson = appGroupDetails.Supervisor6Person;
                }
            }
            else
            {
                if (superVisor6 != null)
                {
                    timecardDB.Entry(superVisor6).State = EntityState.Deleted;
                }
            }

            // Each category is written with the same number that GetDetails reads it from. A null
            // id in the view becomes 0 through GetValueOrDefault, which makes changeMessageProfile
            // remove that category's row.
            try
            {
                changeMessageProfile(appGroupDetails.MessageProfileIdAbsAppCreate.GetValueOrDefault(), appGroupDetails.Id, 1);
                changeMessageProfile(appGroupDetails.MessageProfileIdAbsAppCreateReminder.GetValueOrDefault(), appGroupDetails.Id, 15);
                changeMessageProfile(appGroupDetails.MessageProfileIdAbsAppApprove.GetValueOrDefault(), appGroupDetails.Id, 3);
                changeMessageProfile(appGroupDetails.MessageProfileIdAbsAppReject.GetValueOrDefault(), appGroupDetails.Id, 2);
                changeMessageProfile(appGroupDetails.MessageProfileIdInconsistent.GetValueOrDefault(), appGroupDetails.Id, 4);
                changeMessageProfile(appGroupDetails.MessageProfileIdAbsAppNextSupervisor.GetValueOrDefault(), appGroupDetails.Id, 5);
                changeMessageProfile(appGroupDetails.MessageProfileIdAbsAppNextSupervisorReminder.GetValueOrDefault(), appGroupDetails.Id, 16);
                changeMessageProfile(appGroupDetails.MessageProfileIdCorrAppCreate.GetValueOrDefault(), appGroupDetails.Id, 6);
                changeMessageProfile(appGroupDetails.MessageProfileIdCorrAppCreateReminder.GetValueOrDefault(), appGroupDetails.Id, 17);
                changeMessageProfile(appGroupDetails.MessageProfileIdCorrAppApprove.GetValueOrDefault(), appGroupDetails.Id, 7);
                changeMessageProfile(appGroupDetails.MessageProfileIdCorrAppReject.GetValueOrDefault(), appGroupDetails.Id, 8);
                changeMessageProfile(appGroupDetails.MessageProfileIdCorrAppNextSupervisor.GetValueOrDefault(), appGroupDetails.Id, 9);
                changeMessageProfile(appGroupDetails.MessageProfileIdCorrAppNextSupervisorReminder.GetValueOrDefault(), appGroupDetails.Id, 18);
                changeMessageProfile(appGroupDetails.MessageProfileIdNotifications.GetValueOrDefault(), appGroupDetails.Id, 10);
            }
            catch (System.Exception ex)
            {
                // Code 0 here means no failure so far, so an exception from these calls is
                // reported as code 13 with its message. The categories staged before the exception
                // stay staged and are still saved below.
                if(error.Code == 0)
                {
                    error.Code = 13;
                    error.Text = ex.Message;
                }
            }
            // The supervisor and message profile changes staged above reach the database together
            // in this call. The error object, as it stands afterwards, is the response.
            DbHelper.SaveChanges(timecardDB, error, ApplicationGroups.ErrorChangeAddGroup, true);
            return Content(JsonConvert.SerializeObject(error), "application/json");
        }

        /// <summary>
        /// Brings this group's row for one category in line with selectedProfileID, looking only at
        /// the first matching row. A positive id that differs from the row replaces it, an equal id
        /// leaves it alone, a positive id with no row adds one, and 0 or less removes the row. For
        /// example, a row pointing to profile 4 with selectedProfileID 7 is removed and a new row
        /// for 7 is added. Changes are only staged on the context; Change saves them.
        /// </summary>
        private void changeMessageProfile(int selectedProfileID, int groupId, int category)
        {
            var lPMProfile = timecardDB.ltblPERSON_MESSAGEPROFILE.Where(x => x.refGroup == groupId && x.Category == category).FirstOrDefault();
            if (selectedProfileID > 0)
            {
                if (lPMProfile != null)
                {
                    if (lPMProfile.refMessageProfile != selectedProfileID)
                    {
                        // A differing profile is handled by removing the old row and adding a new
                        // one, with refPerson set to null, rather than by editing
                        // refMessageProfile in place.
                        timecardDB.ltblPERSON_MESSAGEPROFILE.Remove(lPMProfile);
                        ltblPERSON_MESSAGEPROFILE newRef = new ltblPERSON_MESSAGEPROFILE();
                        newRef.refPerson = null;
                        newRef.refGroup = groupId;
                        newRef.refMessageProfile = selectedProfileID;
                        newRef.Category = category;
                        timecardDB.ltblPERSON_MESSAGEPROFILE.Add(newRef);
                    }
                }
                else
                {
                    {
                        // The relation created when no row exists sets only group, profile and
                        // category.
                        ltblPERSON_MESSAGEPROFILE relation = new ltblPERSON_MESSAGEPROFILE();
                        relation.refGroup = groupId;
                        relation.refMessageProfile = selectedProfileID;
                        relation.Category = category;
                        timecardDB.ltblPERSON_MESSAGEPROFILE.Add(relation);
                    }
                }
            }
            else
            {
                // An id of 0 or less clears the category. When there is no row, there is nothing
                // to do.
                if(lPMProfile != null)
                {
                    timecardDB.ltblPERSON_MESSAGEPROFILE.Remove(lPMProfile);
                }
            }
        }

        /// <summary>
        /// Removes the group's message profile rows and supervisor rows, but the tblGROUP row
        /// itself is kept. An active, non-generated, non-department group therefore appears again
        /// in GetGroupsToAdd afterwards.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [TcUserAuthorizationFilter(Function = Function.MANAGE_APPLICATION_GROUPS, Operations = Operation.DELETE, Order = 0)]
        public ActionResult Delete(int Id)
        {
            ErrorResultView error = new ErrorResultView() { Code = 0, Text = ApplicationGroups.ApplicationGroupDeleted };
            // A group still assigned to persons cannot be deleted. Code 2101 with ErrorGroupUsed
            // is returned before anything is marked.
            if (timecardDB.ltblPERSON_APPLICATIONGROUPS.Where(t => t.refGroup == Id).Any())
            {
                error.Code = 2101;
                error.Text = ApplicationGroups.ErrorGroupUsed;
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }
            // ToList loads the rows before their entry states are changed, so the query is not
            // being enumerated while entries are modified.
            foreach (ltblPERSON_MESSAGEPROFILE relation in timecardDB.ltblPERSON_MESSAGEPROFILE.Where(t => t.refGroup == Id).ToList())
            {
                timecardDB.Entry(relation).State = EntityState.Deleted;
            }
            foreach (tblSUPERVISOR supervisor in timecardDB.tblSUPERVISOR.Where(t => t.refApplGroup == Id).ToList())
            {
                timecardDB.Entry(supervisor).State = EntityState.Deleted;
            }
            // Both sets of deletions are saved together in this call, and error is returned as
            // updated by it.
            DbHelper.SaveChanges(timecardDB, error, ApplicationGroups.ErrorDeletingApplicationGroup, true);
            return Content(JsonConvert.SerializeObject(error), "application/json");
        }

        /// <summary>
        /// Offers the groups that can become application groups: active, non-generated groups that
        /// are not departments and have no message profile row yet, ordered by name. Among such
        /// groups, this is the complement of what GetApplicationGroups lists.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.MANAGE_APPLICATION_GROUPS, Operations = Operation.READ, Order = 0)]
        public ActionResult GetGroupsToAdd(DataSourceLoadOptions loadOptions)
        {
            // The query projects only id and name and is loaded with ToList. The mapping to
            // SimpleListView then runs in memory, and DataSourceLoader applies the load options.
            var groups = (from t in timecardDB.tblGROUP.AsNoTracking() where t.Department == false && t.Generated == false && t.Active == true && t.ltblPERSON_MESSAGEPROFILE.Any() == false orderby t.Name select new { t.Id, t.Name }).ToList();
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(from t in groups select new SimpleListView() { Id = t.Id, Name = t.Name }, loadOptions)), "application/json");
        }

    }
}
