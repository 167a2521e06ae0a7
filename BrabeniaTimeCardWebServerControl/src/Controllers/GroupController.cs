/*
 * Serves the groups page: Index fills the ViewBag pick lists, the GET actions return groups, one
 * person's group history and one group's details as JSON, and the POST actions create, change or
 * delete a group through the timecardDB context inherited from TcDbController. GetDetailsInternal
 * starts from a default view for a new group and overlays whatever is stored; GetDetails2 copies
 * that view into the second view shape through AddDetails. Change and ChangeEx both go through
 * ChangeInternal, which validates input, inserts a placeholder row named "init" for a new group so
 * it gets an Id, applies only the sections named in the Changes list, and commits the collected
 * edits in a final SaveChanges call. When validation fails after the placeholder was saved,
 * RemoveNewGroup deletes it again. Every write action answers with an ErrorResultView serialized
 * to JSON, where Code 0 means success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Group;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers.Controllers
{
  /// <summary>
  /// The class-level filters apply to every action; each action adds a TcUserAuthorizationFilter
  /// for the DnGroup function with the operation it needs, Show for reads, Change for saves and
  /// Delete for removal.
  /// </summary>
  [BrabeniaAuthorize]
  [PerformanceTestFilter]
  public class GroupController : TcDbController
  {
    // The groups page: the list, the form and what its fields choose from.
    [TcUserAuthorizationFilter(Function = Function.DnGroup, Operations = Operation.Show)]
    public ActionResult Index()
    {
      // The person name comes from DbHelper using the same context the lists below are read from.
      ViewBag.PageName = General.General.Groups;
      ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
      // Only people who are neither deleted nor hidden are offered, sorted by surname and then
      // first name and shown as "Surname, Firstname"; ToArray runs the query here so the view
      // receives finished data.
      ViewBag.Persons = timecardDB.tblPERSON.Where(t => !t.Deleted && !t.Hidden).OrderBy(t => t.Surname).ThenBy(t => t.Firstname).Select(t => new SimpleListView { Id = t.Id, Name = t.Surname + ", " + t.Firstname }).ToArray();
      // Working profiles are filtered by Active, while holiday profiles below are filtered by not
      // Deleted; both are sorted by name.
      ViewBag.WorkingProfiles = timecardDB.tblWORKING_PROFILE.Where(t => t.Active).OrderBy(t => t.Name).Select(t => new SimpleListView { Id = t.Id, Name = t.Name }).ToArray();
      ViewBag.HolidayProfiles = timecardDB.tblHOLIDAY_PROFILE.Where(t => !t.Deleted).OrderBy(t => t.Name).Select(t => new SimpleListView { Id = t.Id, Name = t.Name }).ToArray();
      return View();
    }


    #region GroupController GetGroups
    /// <summary>
    /// Departments and generated groups never appear in this list; the rest are handed to a
    /// DevExtreme data source.
    /// </summary>
    [HttpGet]
    [TcUserAuthorizationFilter(Function = Function.DnGroup, Operations = Operation.Show)]
    public ActionResult GetGroups(DataSourceLoadOptions loadOptions, bool? addCurrent, bool? onlyActive)
    {
      // With onlyActive null or false the bracketed condition is true for every row, so inactive
      // groups are included; only onlyActive=true reduces it to t.Active, for example Active=false
      // gives false || false || false and the row is dropped.
      IQueryable<tblGROUP> grpQuery = timecardDB.tblGROUP.AsNoTracking().Where(t => !t.Department && !t.Generated && 
        (t.Active || (!onlyActive.HasValue) || !onlyActive.Value)).OrderBy(t => t.Name);

      // ToList runs the SQL query and keeps only Id, Name and IsActive, so DataSourceLoader then
      // applies the sorting, filtering and paging from loadOptions to the in-memory list.
      var grpSelect = grpQuery.Select(t => new { Id = t.Id, Name = t.Name, IsActive = t.Active }).ToList();
      // The result is serialized with Newtonsoft and returned as raw JSON content with the
      // application/json type.
      return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(grpSelect, loadOptions)), "application/json");
    }
    #endregion GroupController GetGroups

    #region GroupController GetGroupHistory
    /// <summary>
    /// The id here is a person id, since it is compared with refPerson, and the result lists that
    /// person's ordinary group memberships over time.
    /// </summary>
    [HttpGet]
    [TcUserAuthorizationFilter(Function = Function.DnGroup, Operations = Operation.Show)]
    public ActionResult GetGroupHistory(int? id)
    {
      // Without an id the list stays empty and an empty JSON array is returned.
      List<GroupHistoryView> historyList = new List<GroupHistoryView>();

      if (id.HasValue)
      {
        // The caller's rights are read from the Webclient stored in the session.
        Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
        // View and ViewAll rights on persons decide which person ids DbHelper treats as allowed
        // for this caller.
        bool canView = webclient.IsFunctionAllowed(Function.DnPerson, Operation.View);
        bool canViewAll = webclient.IsFunctionAllowed(Function.DnPerson, Operation.ViewAll);

        // The exception is thrown only when the id is positive and not among the allowed persons;
        // a zero or negative id skips this check.
        if (!DbHelper.GetAllowedPersons(this.timecardDB, canView, canViewAll, true).Contains(id.Value) && id.Value>0)
          throw new Exception("Sie haben keine Rechte die Gruppenhistorie dieser Person anzusehen.");

        // Department groups, leader rows and default rows are excluded, so only plain memberships
        // remain; rows that already have a ValidTo are kept, which is what turns the list into a
        // history.
        foreach (var personGroupHistory in this.timecardDB.ltblPERSON_GROUPS.Where(t=>t.refPerson==id.Value && !t.tblGROUP.Department && !t.Leader && !t.IsDefault))
        {
          DateTime dateFrom = personGroupHistory.ValidFrom;

          // Each item's Id is the membership row id, not the group id, and To stays null for a
          // membership that is still open.
          GroupHistoryView item = new GroupHistoryView { Id = personGroupHistory.Id, From = dateFrom, To = personGroupHistory.ValidTo, Name = personGroupHistory.tblGROUP.Name };
          historyList.Add(item);
        }
      }

      // Items are ordered by their From date so the client receives the history oldest first.
      return Content(JsonConvert.SerializeObject(historyList.OrderBy(t => t.From)), "application/json");
    }
    #endregion GroupController GetGroupHistory
    #region GroupController GetTRecGroups
    /// <summary>
    /// Both filters must pass, DnGroup Show and DnTimerecordingProfile Show, with Order 1 placing
    /// the second after the first.
    /// </summary>
    [HttpGet]
    [TcUserAuthorizationFilter(Function = Function.DnGroup, Operations = Operation.Show)]
    [TcUserAuthorizationFilter(Function = Function.DnTimerecordingProfile, Operations = Operation.Show, Order = 1)]
    public ActionResult GetTRecGroups(DataSourceLoadOptions loadOptions)
    {
      // Count()==1 keeps only active groups that own exactly one time recording profile, so groups
      // without a profile are left out.
      IQueryable<tblGROUP> grpQuery = this.timecardDB.tblGROUP.Where(t => t.Active && t.tblTREC_PROFILE.Count()==1).OrderBy(t => t.Name);
      var grpSelect = grpQuery.Select(t => new { Id = t.Id, Name = t.Name, }).ToList();
      // As in GetGroups, the projected list is loaded in memory and DataSourceLoader applies the
      // loadOptions to it.
      return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(grpSelect, loadOptions)), "application/json");
    }
    #endregion GroupController GetTRecGroups
    #region GroupController GetDetails
    /// <summary>
    /// For an Id that matches no group, GetDetailsInternal returns the defaults for a new group
    /// with Id -1.
    /// </summary>
    [TcUserAuthorizationFilter(Function = Function.DnGroup, Operations = Operation.Show)]
    [HttpGet]
    public ActionResult GetDetails(int Id)
    {
      // The same builder feeds GetDetails2, so both actions report identical base data.
      GroupDetailsView detailsView = GetDetailsInternal(Id);

      return Content(JsonConvert.SerializeObject(detailsView), "application/json");
    }
    #endregion GroupController GetDetails
    #region GroupController GetDetails2
    /// <summary>
    /// Returns the same data as GetDetails, reshaped by AddDetails into GroupDetailsView2 with a
    /// TimeRecordingViewGroup.
    /// </summary>
    [TcUserAuthorizationFilter(Function = Function.DnGroup, Operations = Operation.Show)]
    [HttpGet]
    public ActionResult GetDetails2(int Id)
    {
      GroupDetailsView detailsView = GetDetailsInternal(Id);
      // AddDetails does not query the calculation, free field or exchange data again; it reuses
      // what GetDetailsInternal loaded.
      GroupDetailsView2 detailsView2 = AddDetails(detailsView);

      return Content(JsonConvert.SerializeObject(detailsView2), "application/json");
    }

    /// <summary>
    /// Copies the listed properties one by one into the second view types; anything not assigned
    /// here keeps the default of GroupDetailsView2 or TimeRecordingViewGroup, and the time
    /// recording IsUsed is recomputed from the database at the end.
    /// </summary>
    private GroupDetailsView2 AddDetails(GroupDetailsView model)
    {
      // TimeRecording is always set by GetDetailsInternal, either to the default object or to the
      // stored profile, so the reads below have a source.
      var modelTimeRec = model.TimeRecording;
      GroupDetailsView2 gdview2 = new GroupDetailsView2()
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
        ExchSyncCalCalendars = model.ExchSyncCalCalendars
      };


      // IsUsed starts as false here and is overwritten once the group's default memberships have
      // been checked.
      TimeRecordingViewGroup timeRec = new TimeRecordingViewGroup()
      {
              CalculationTemplateChanged = modelTimeRec.CalculationTemplateChanged,
              CalculationTemplateCurrent = modelTimeRec.CalculationTemplateCurrent,
              CalculationTemplateId = modelTimeRec.CalculationTemplateId,
              DateFirstDayOfMonth = modelTimeRec.DateFirstDayOfMonth,
              DateOfCalculationTemplate = modelTimeRec.DateOfCalculationTemplate,
              DateOfHoliday = modelTimeRec.DateOfHoliday,
              DateOfHolidayProfile = modelTimeRec.DateOfHolidayProfile,
              DateOfWorkingProfile = modelTimeRec.DateOfWorkingProfile,
              FirstDayOfMonth = modelTimeRec.FirstDayOfMonth,
              FirstDayOfMonthChanged = modelTimeRec.FirstDayOfMonthChanged,
              HasOpenRequests = modelTimeRec.HasOpenRequests,
              HolidayFirstAt = modelTimeRec.HolidayFirstAt,
              HolidayProfile = modelTimeRec.HolidayProfile,
              HolidayProfileChanged = modelTimeRec.HolidayProfileChanged,
              HolidayProfileId = modelTimeRec.HolidayProfileId,
              HolidayType = modelTimeRec.HolidayType,
              HolidayTypeFirstYear = modelTimeRec.HolidayTypeFirstYear,
              Id = modelTimeRec.Id,
              IsUsed = false,
              MessageProfileIdAbsAppApprove = modelTimeRec.MessageProfileIdAbsAppApprove,
              MessageProfileIdAbsAppCreate = modelTimeRec.MessageProfileIdAbsAppCreate,
              MessageProfileIdAbsAppCreateReminder = modelTimeRec.MessageProfileIdAbsAppCreateReminder,
              MessageProfileIdAbsAppNextSupervisor = modelTimeRec.MessageProfileIdAbsAppNextSupervisor,
              MessageProfileIdAbsAppNextSupervisorReminder = modelTimeRec.MessageProfileIdAbsAppNextSupervisorReminder,
              MessageProfileIdAbsAppReject = modelTimeRec.MessageProfileIdAbsAppReject,
              MessageProfileIdInconsistent = modelTimeRec.MessageProfileIdInconsistent,
              MessageProfileIdNotifications = modelTimeRec.MessageProfileIdNotifications,
              NewTargetHours = modelTimeRec.NewTargetHours,
              NumberHolidays = modelTimeRec.NumberHolidays,
              NumberHolidaysChanged = modelTimeRec.NumberHolidaysChanged,
              NumberHolidaysFirstYear = modelTimeRec.NumberHolidaysFirstYear,
              Supervisor1Department = modelTimeRec.Supervisor1Department,
              Supervisor1Global = modelTimeRec.Supervisor1Global,
              Supervisor1Group = modelTimeRec.Supervisor1Group,
              Supervisor1Person = modelTimeRec.Supervisor1Person,
              Supervisor1Type = modelTimeRec.Supervisor1Type,
              Supervisor1Used = modelTimeRec.Supervisor1Used,
              Supervisor2Department = modelTimeRec.Supervisor2Department,
              Supervisor2Global = modelTimeRec.Supervisor2Global,
              Supervisor2Group = modelTimeRec.Supervisor2Group,
              Supervisor2Person = modelTimeRec.Supervisor2Person,
              Supervisor2Type = modelTimeRec.Supervisor2Type,
              Supervisor2Used = modelTimeRec.Supervisor2Used,
              Supervisor3Department = modelTimeRec.Supervisor3Department,
              Supervisor3Global = modelTimeRec.Supervisor3Global,
              Supervisor3Group = modelTimeRec.Supervisor3Group,
              Supervisor3Person = modelTimeRec.Supervisor3Person,
              Supervisor3Type = modelTimeRec.Supervisor3Type,
              Supervisor3Used = modelTimeRec.Supervisor3Used,
              TargetHours = modelTimeRec.TargetHours,
              WorkingProfileChanged = modelTimeRec.WorkingProfileChanged,
              WorkingProfileCurrent = modelTimeRec.WorkingProfileCurrent,
              WorkingProfileId = modelTimeRec.WorkingProfileId,
              WorkingProfileRecognitionChanged = modelTimeRec.WorkingProfileRecognitionChanged,
              WorkingProfileRecognitionChangeDate = modelTimeRec.WorkingProfileRecognitionChangeDate,
              WorkingProfileRecognitionId = modelTimeRec.WorkingProfileRecognitionId,
              WorkingProfileRecognitionName = modelTimeRec.WorkingProfileRecognitionName
      };
      gdview2.TimeRecording = timeRec;
      var tRecProfile = timecardDB.tblTREC_PROFILE.FirstOrDefault(t => t.Id == gdview2.TimeRecording.Id);
      // The group is read again by Id; for a new group with Id -1 nothing is found and IsUsed
      // stays false.
      var group = timecardDB.tblGROUP.FirstOrDefault(g => g.Id == gdview2.Id);
      // The time recording profile counts as used when any membership row of the group is flagged
      // IsDefault, the same test ChangeInternal applies before it lets a profile be removed.
      bool isUsed = group != null? group.ltblPERSON_GROUPS.Where(t => t.IsDefault).Any() : false;
      gdview2.TimeRecording.IsUsed = isUsed;
      return gdview2;
    }

    /// <summary>
    /// Builds the details view in layers: defaults for a new group, then the stored group, parent,
    /// time recording profile, licence, free fields, exchange sync settings, leaders, usage and
    /// message profiles.
    /// </summary>
    private GroupDetailsView GetDetailsInternal(int Id)
    {
      // A new group starts with Id -1, -1 for the profile ids and target hours, zero holidays and
      // every Changed flag set to true.
      TimeRecordingView timeRecord = new TimeRecordingView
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
        FirstDayOfMonth = 0,
        DateFirstDayOfMonth = null,
        HolidayProfile = "-",
        DateOfHolidayProfile = null,
        TargetHours = -1,
        HolidayProfileChanged = true,
        WorkingProfileChanged = true,
        NumberHolidaysChanged = true,
        FirstDayOfMonthChanged = true
      };
      // The calculation template ids are filled in only when the calculation rows with Id 1 and Id
      // 2 both exist, are active and are not deleted; otherwise CalculationTemplateId is left
      // unset and CalculationTemplateCurrent stays null.
      if (this.timecardDB.tblCALCULATION.Any(t=>t.Id == 1 && t.Active && !t.Deleted))
      {
        if (this.timecardDB.tblCALCULATION.Any(t => t.Id == 2 && t.Active && !t.Deleted))
        {
          timeRecord.CalculationTemplateId = new int[] { 1, 2 };
          // The two names are read in separate queries and kept in the same order as the ids, 1
          // then 2.
          timeRecord.CalculationTemplateCurrent = new string[]
                                        {
              this.timecardDB.tblCALCULATION.Where(t => t.Id == 1).Select(t => t.Name).FirstOrDefault(),
              this.timecardDB.tblCALCULATION.Where(t => t.Id == 2).Select(t => t.Name).FirstOrDefault()
                                        };
        }
      }

      // The exchange sync lists start empty rather than null so the loops further down can add to
      // them without a check.
      GroupDetailsView detailsView = new GroupDetailsView
                                       {
                                           Id = -1,
                                           IsActive = true,
                                           ParentId = 0,
                                           IsUsed = false,
                                           Name = string.Empty,
                                           Description = string.Empty,
                                           HasTrProfile = false,
                                           FreeFields = null,
                                           TimeRecording = timeRecord,
                                           GroupLeaders=null,
                                           HasExchSyncCalLicence = false,
                                           ExchSyncDomainNames = string.Empty,
                                           ExchSyncCalEmails = new List<string>(),
                                           ExchSyncCalCalendars = new List<string>()
        };

      // The group is read without change tracking because this path only reads; a missing Id
      // leaves group null and every later block tests for that.
      tblGROUP group = this.timecardDB.tblGROUP.AsNoTracking().Where(t => t.Id == Id).FirstOrDefault();
      if (group != null)
      {
        detailsView.Id = group.Id;
        detailsView.Name = group.Name;
        detailsView.Description = group.Description;
        detailsView.IsActive = group.Active;

        // tblGROUP1 holds the parent; only its first entry becomes ParentId, and ChangeInternal
        // clears it and adds at most one parent.
        tblGROUP parent = group.tblGROUP1.FirstOrDefault();
        if(parent != null)
        {
          detailsView.ParentId = parent.Id;
        }

        // The time recording part comes from the group's first tblTREC_PROFILE row.
        tblTREC_PROFILE tRecProfile = group.tblTREC_PROFILE.FirstOrDefault();
        if(tRecProfile != null)
        {
          detailsView.HasTrProfile = true;
          // The whole default TimeRecording object is replaced by the one TimerecordingController
          // builds from the stored profile, including its Changed flags.
          detailsView.TimeRecording = TimerecordingController.GetTimeRecordingProfile(this.timecardDB, tRecProfile, null, 0);
        }
        else
        {
          // set default working time profile (first in list, LINQ is sorted by (t.Id))
          detailsView.HasTrProfile = false;
          // Without a stored profile the lowest-Id working profile and holiday profile are
          // offered; on empty tables FirstOrDefault gives 0 for the ids and null for the holiday
          // profile name.
          int WorkingProfileId = ((from t in this.timecardDB.tblWORKING_PROFILE
                                        orderby t.Id
                                        select t.Id)).FirstOrDefault();
          string HolidayProfile = ((from t in this.timecardDB.tblHOLIDAY_PROFILE
                                        orderby t.Id
                                   select t.Name)).FirstOrDefault();
          int HolidayProfileId = ((from t in this.timecardDB.tblHOLIDAY_PROFILE
                                   orderby t.Id
                                   select t.Id)).FirstOrDefault();

          detailsView.TimeRecording.WorkingProfileId = WorkingProfileId;
          detailsView.TimeRecording.HolidayProfile = HolidayProfile;
          detailsView.TimeRecording.HolidayProfileId = HolidayProfileId;
          // FirstDayOfMonth is set to 1 here, replacing the 0 given in the defaults above.
          detailsView.TimeRecording.FirstDayOfMonth = 1;
        }
      }
      else
      {
        // set default working time profile (first in list, LINQ is sorted by (t.Id))
        detailsView.HasTrProfile = false;
        // An unknown Id gets the same profile defaults as a stored group that has no time
        // recording profile.
        int WorkingProfileId = ((from t in this.timecardDB.tblWORKING_PROFILE
                                 orderby t.Id
                                 select t.Id)).FirstOrDefault();
        string HolidayProfile = ((from t in this.timecardDB.tblHOLIDAY_PROFILE
                                  orderby t.Id
                                  select t.Name)).FirstOrDefault();
        int HolidayProfileId = ((from t in this.timecardDB.tblHOLIDAY_PROFILE
                                 orderby t.Id
                                 select t.Id)).FirstOrDefault();

        detailsView.TimeRecording.WorkingProfileId = WorkingProfileId;
        detailsView.TimeRecording.HolidayProfile = HolidayProfile;
        detailsView.TimeRecording.HolidayProfileId = HolidayProfileId;
        detailsView.TimeRecording.FirstDayOfMonth = 1;
      }
      // The licence state is a flag set; only the ExchangeSync flag is tested, and it turns on the
      // exchange sync parts of the form.
      TIMECARDEntities.LicenseState res = timecardDB.GetLicenseState(TcCore.ExchangeSync.ExchangeSyncLicence.HasValidCalLicence());
      if (res.HasFlag(TIMECARDEntities.LicenseState.ExchangeSync))
      {
        detailsView.HasExchSyncCalLicence = true;
      }

      // Every active free field of the group type appears once, ordered by OrderNo; an entry keeps
      // Id -1 and an empty Value unless this group has a stored value, so with three active fields
      // and one stored value the result has three entries, one carrying the stored row's Id and
      // Value.
      List<FreeFieldEntryView> freeFieldsList = new List<FreeFieldEntryView>();
      foreach (tblFREE_FIELD freeField in this.timecardDB.tblFREE_FIELD.Where(t => t.eType == (int)FreeFieldType.Group && t.Active).OrderBy(t => t.OrderNo))
      {
        FreeFieldEntryView entry = new FreeFieldEntryView { Id = -1, FreeFieldId = freeField.Id, DataType = freeField.eDataType, Name = freeField.Name, Lookup = freeField.Lookup, Value = string.Empty };

        if (group !=null)
        {
          // Each free field costs one extra query for the group's stored value.
          tblFREEFIELD_GROUP fieldGroup = this.timecardDB.tblFREEFIELD_GROUP.Where(t => t.refFreeField == freeField.Id && t.refGroup==group.Id).FirstOrDefault();
          if (fieldGroup != null)
          {
            entry.Id = fieldGroup.Id;
            entry.Value = fieldGroup.Value;
          }
        }
      freeFieldsList.Add(entry);
      }

      detailsView.FreeFields = freeFieldsList.ToArray();

      
      //exchangesync
      using (ContextTIMECARD ctxTc = (HttpContext.Session["Webclient"] as Webclient).CreateAgentCtx())
      {
        // The settings key name is read from the first row of viewSettingsKeyname in a context
        // created from the session Webclient; the setting with that key supplies the domain names,
        // and the using block disposes the context.
        string keyExchSyncDomainNames = ctxTc.viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncDomainNames;
        tblSETTINGS setting = ctxTc.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyExchSyncDomainNames));

        if (setting != null)
        {
          detailsView.ExchSyncDomainNames = setting.StringValue;
        }
        else
        {
          // A missing setting leaves the domain names as an empty string.
          detailsView.ExchSyncDomainNames = string.Empty;
        }


      }
      if (group != null) {
        // Only addresses of the ExchangeSync type are copied into the view; emails and calendar
        // addresses of other types are ignored.
        List<tblEMAIL> tblemail = group.tblEMAIL.ToList();
        if (tblemail != null)
        {
          foreach (var entry in tblemail)
          {
            if(entry.eMailAddressType == (int)TcEntity.eMailAddressType.ExchangeSync)
            {
              detailsView.ExchSyncCalEmails.Add(entry.Email);
            }
          }
        }
        // Calendar addresses follow the same rule as the emails above, keeping only the
        // ExchangeSync type.
        List<tblCALENDAR_ADDRESS> tblcalAddr = group.tblCALENDAR_ADDRESS.ToList();
        if (tblcalAddr != null)
        {
          foreach (var entry in tblcalAddr)
          {
            if (entry.eCalendarAddressType == (int)TcEntity.eCalendarAddressType.ExchangeSync)
            {
              detailsView.ExchSyncCalCalendars.Add(entry.CalendarAddress);
            }
          }
        }
      }


      if (group != null)
      {
        // Leaders are returned as person ids sorted ascending.
        detailsView.GroupLeaders = group.ltblPERSON_GROUPS.Where(t => t.Leader).OrderBy(o => o.refPerson).Select(s => s.refPerson).ToList();
      }

      if (group != null)
      {
        // A group counts as used when it has non-leader members, supervisor rows, access profile
        // links, application group links, or a supervisor row that references it as application
        // group.
        detailsView.IsUsed = group.ltblPERSON_GROUPS.Where(t => !t.Leader).Any() || group.tblSUPERVISOR.Any() || group.ltblAC_PROFILE.Any() || group.ltblPERSON_APPLICATIONGROUPS.Any() || timecardDB.tblSUPERVISOR.Where(t => t.refApplGroup == group.Id).Any();
      }
      if (group != null) {
        // For a stored group each message category is read from the group's link rows; when a
        // category has no link, FirstOrDefault yields the default value of refMessageProfile.
        detailsView.TimeRecording.MessageProfileIdAbsAppCreate = this.timecardDB.ltblGROUP_MESSAGEPROFILE.Where(m => m.Category.Equals((int) MessageProfileCategory.AbsenceApplicationCreate) && m.refGroup==group.Id).Select(i=>i.refMessageProfile).FirstOrDefault();
        detailsView.TimeRecording.MessageProfileIdAbsAppCreateReminder = this.timecardDB.ltblGROUP_MESSAGEPROFILE.Where(m => m.Category.Equals((int)MessageProfileCategory.AbsenceApplicationCreateReminder) && m.refGroup == group.Id).Select(i => i.refMessageProfile).FirstOrDefault();
        detailsView.TimeRecording.MessageProfileIdAbsAppApprove = this.timecardDB.ltblGROUP_MESSAGEPROFILE.Where(m =>m.Category.Equals((int) MessageProfileCategory.AbsenceApplicationApprove) && m.refGroup == group.Id).Select(i => i.refMessageProfile).FirstOrDefault();
        detailsView.TimeRecording.MessageProfileIdAbsAppReject = this.timecardDB.ltblGROUP_MESSAGEPROFILE.Where(m => m.Category.Equals((int)MessageProfileCategory.AbsenceApplicationReject) && m.refGroup == group.Id).Select(i => i.refMessageProfile).FirstOrDefault();
        detailsView.TimeRecording.MessageProfileIdInconsistent = this.timecardDB.ltblGROUP_MESSAGEPROFILE.Where(m => m.Category.Equals((int) MessageProfileCategory.Inconsistent) && m.refGroup == group.Id).Select(i => i.refMessageProfile).FirstOrDefault();
        detailsView.TimeRecording.MessageProfileIdAbsAppNextSupervisor = this.timecardDB.ltblGROUP_MESSAGEPROFILE.Where(m => m.Category.Equals((int)MessageProfileCategory.AbsenceApplicationForwardToNextSupervisor) && m.refGroup == group.Id).Select(i => i.refMessageProfile).FirstOrDefault();
        detailsView.TimeRecording.MessageProfileIdAbsAppNextSupervisorReminder = this.timecardDB.ltblGROUP_MESSAGEPROFILE.Where(m => m.Category.Equals((int)MessageProfileCategory.AbsenceApplicationForwardToNextSupervisorReminder) && m.refGroup == group.Id).Select(i => i.refMessageProfile).FirstOrDefault();
        detailsView.TimeRecording.MessageProfileIdNotifications = this.timecardDB.ltblGROUP_MESSAGEPROFILE.Where(m => m.Category.Equals((int) MessageProfileCategory.HrNotification ) && m.refGroup == group.Id).Select(i => i.refMessageProfile).FirstOrDefault();
      } else
      {
        // A new group is preselected with system default message profiles, looked up by the
        // numbers compared with SystemDefaultProfile.
        detailsView.TimeRecording.MessageProfileIdAbsAppCreate = this.timecardDB.tblMESSAGEPROFILE.Where(m => m.SystemDefaultProfile.Equals((int)MessageProfileCategory.AbsenceApplicationCreate)).Select(i => i.Id).FirstOrDefault();
        detailsView.TimeRecording.MessageProfileIdAbsAppCreateReminder = this.timecardDB.tblMESSAGEPROFILE.Where(m => m.SystemDefaultProfile.Equals((int)MessageProfileCategory.AbsenceApplicationCreate)).Select(i => i.Id).FirstOrDefault();
        detailsView.TimeRecording.MessageProfileIdAbsAppApprove = this.timecardDB.tblMESSAGEPROFILE.Where(m => m.SystemDefaultProfile.Equals(2)).Select(i => i.Id).FirstOrDefault();
        detailsView.TimeRecording.MessageProfileIdAbsAppReject = this.timecardDB.tblMESSAGEPROFILE.Where(m => m.SystemDefaultProfile.Equals(3)).Select(i => i.Id).FirstOrDefault();
        detailsView.TimeRecording.MessageProfileIdInconsistent = this.timecardDB.tblMESSAGEPROFILE.Where(m => m.SystemDefaultProfile.Equals(5)).Select(i => i.Id).FirstOrDefault();
        detailsView.TimeRecording.MessageProfileIdAbsAppNextSupervisor = this.timecardDB.tblMESSAGEPROFILE.Where(m => m.SystemDefaultProfile.Equals(4)).Select(i => i.Id).FirstOrDefault();
        detailsView.TimeRecording.MessageProfileIdAbsAppNextSupervisorReminder = this.timecardDB.tblMESSAGEPROFILE.Where(m => m.SystemDefaultProfile.Equals(4)).Select(i => i.Id).FirstOrDefault();
        detailsView.TimeRecording.MessageProfileIdNotifications = this.timecardDB.tblMESSAGEPROFILE.Where(m => m.SystemDefaultProfile.Equals(3)).Select(i => i.Id).FirstOrDefault();
      }

      return detailsView;
    }
    #endregion GroupController GetDetails
    #region GroupController ChangeEx
    /// <summary>
    /// The group arrives as a JSON string, is deserialized with Newtonsoft and then takes the same
    /// path as Change.
    /// </summary>
    [TcUserAuthorizationFilter(Function = Function.DnGroup, Operations = Operation.Change)]
    [HttpPost]
    public ActionResult ChangeEx(string groupDetailsString)
    {
      GroupDetailsView groupDetails = JsonConvert.DeserializeObject<GroupDetailsView>(groupDetailsString);
      return ChangeInternal(groupDetails);
    }
    #endregion GroupController ChangeEx

    #region GroupController Change
    /// <summary>
    /// The group arrives through MVC model binding and is processed by ChangeInternal.
    /// </summary>
    [TcUserAuthorizationFilter(Function = Function.DnGroup, Operations = Operation.Change)]
    [HttpPost]
    public ActionResult Change(GroupDetailsView groupDetails)
    {
      return ChangeInternal(groupDetails);
    }
    #endregion GroupController Change
    #region GroupController ChangeInternal
    /// <summary>
    /// Runs in a fixed order: name checks, removal of a leftover placeholder, leader rule, creation
    /// of a new group, parent and description checks, section flags, section updates and a final
    /// save. Any early return skips the final save, and a new group's placeholder is removed on
    /// most validation failures.
    /// </summary>
    private ActionResult ChangeInternal(GroupDetailsView groupDetails)
    {
      // The result starts as success; the checks below that test Code == 0 keep an error already
      // recorded by an earlier save instead of overwriting it.
      ErrorResultView errorResult = new ErrorResultView { Code = 0, Text = "Die ausgewählte Gruppe wurde geändert.", Id = groupDetails.Id };

      // A null name becomes empty and surrounding spaces are cut, so "  Sales  " is checked and
      // stored as "Sales".
      groupDetails.Name = (groupDetails.Name ?? string.Empty).Trim();

      // Looks up a placeholder row named "init" left in the table; it is looked up before
      // validation and removed further down.
      tblGROUP grp = this.timecardDB.tblGROUP.Where(t => t.Name == "init").FirstOrDefault();
      // Find with -1 or another unknown Id returns null, which sends a new group down the create
      // path.
      tblGROUP group = this.timecardDB.tblGROUP.Find(groupDetails.Id);
      bool groupIsNew = false;

      if (string.IsNullOrEmpty(groupDetails.Name))
      {
        errorResult.Code = 10;
        errorResult.Text = "Es muss eine Bezeichnung eingegeben werden.";
        return Content(JsonConvert.SerializeObject(errorResult), "application/json");
      }

      // "-" and "init" in any letter case are refused with code 17, so the reserved placeholder
      // name can never be given to a real group.
      if (groupDetails.Name == "-" || groupDetails.Name.ToLowerInvariant() == "init")
      {
        errorResult.Code = 17;
        errorResult.Text = "Die Bezeichnung der Gruppe ist unzulässig.";
        return Content(JsonConvert.SerializeObject(errorResult), "application/json");
      }

      // The 30 character limit applies to the trimmed name.
      if (groupDetails.Name.Length > 30)
      {
        errorResult.Code = 18;
        errorResult.Text = "Die Bezeichnung darf maximal 30 Zeichen lang sein.";
        return Content(JsonConvert.SerializeObject(errorResult), "application/json");
      }
      
      // delete temp group
      if (grp != null)
      {
        // The leftover placeholder is deleted and saved right away, before a new placeholder for
        // this request is inserted below.
        this.timecardDB.tblGROUP.Remove(grp);
        DbHelper.SaveChanges(this.timecardDB, errorResult, "Fehler beim Löschen von temporären Einträgen", true);
      }

      // When any supervisor row references this Id as group or application group, at least one
      // leader must be submitted, otherwise the request ends with code 19.
      if (this.timecardDB.tblSUPERVISOR.Any(t => t.refGroup == groupDetails.Id ||t.refApplGroup==groupDetails.Id ) )
      {
        if (groupDetails.GroupLeaders == null || !groupDetails.GroupLeaders.Any())
        {
          errorResult.Code = 19;
          errorResult.Text = "Die Gruppe wird im Antragswesen verwendet zur Konfiguration eines Vorgesetzten. Eine solche Gruppe benötigt mindestens einen Gruppenleiter.";
          return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }
      }

      if (group == null)
      {
        // A new group is first saved under the placeholder name "init" so the database assigns the
        // Id that the membership, profile and message rows added later refer to.
        group = new tblGROUP { Name = "init", Department = false };
        this.timecardDB.tblGROUP.Add(group);
        DbHelper.SaveChanges(this.timecardDB, errorResult, "Fehler beim Einfügen oder Ändern der Gruppe", true);
        // A failed insert is reported through errorResult, and the request ends before any field
        // is copied.
        if (errorResult.Code != 0)
        {
          return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        groupIsNew = true;
        errorResult.Text = "Die neue Gruppe wurde hinzugefügt.";
      }

      // The submitted values are copied onto the tracked entity, but they are only written by a
      // later save.
      group.Active = groupDetails.IsActive;
      group.Department = false;
      int parentId = groupDetails.ParentId;
      group.Name = groupDetails.Name;
      group.Description = groupDetails.Description;
      // The parent link is cleared now and added again only after the cycle and description checks
      // have passed.
      group.tblGROUP1.Clear();

      // Names must be unique across all other groups, departments included; a duplicate ends with
      // code 15.
      if (this.timecardDB.tblGROUP.Any(t => t.Id != group.Id && t.Name == groupDetails.Name))
      {
        if (groupIsNew)
        {
          // A new group's placeholder has already been saved, so it is removed again before
          // answering.
          this.RemoveNewGroup(group);
        }

        if (errorResult.Code==0)
        {
          errorResult.Code = 15;
          errorResult.Text = "Die Bezeichnug der Gruppe wird bereits für eine andere Abteilung oder Gruppe verwendet.";

        }

        return Content(JsonConvert.SerializeObject(errorResult), "application/json");
      }

      // Walks the parent chain upward from the requested parent; if the walk reaches this group
      // the parent would create a cycle. Example: C has parent B and B has parent A; editing A
      // with ParentId C visits C, then B, then A, which equals A, so code 11 is returned.
      while (parentId > 0)
      {
        // stop if parentId references the group or a sub group
        if (parentId == groupDetails.Id)
        {
          if (groupIsNew)
          {
            this.RemoveNewGroup(group);
          }

          if (errorResult.Code == 0)
          {
            errorResult.Code = 11;
            errorResult.Text = "Die übergeordnete Gruppe kann nicht selbst die Gruppe oder eine untergeordnete Gruppe sein.";
          }

          return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        // Each step takes the first parent of the current group, and a group without a parent sets
        // parentId to 0, which ends the loop.
        var entityGroupTemp = this.timecardDB.tblGROUP.Find(parentId).tblGROUP1.FirstOrDefault();
        if (entityGroupTemp == null)
        {
          parentId = 0; 
        }
        else
        {
         parentId = entityGroupTemp.Id;
        }
      }

      // A null or empty description passes; anything longer than 150 characters ends with code 12.
      if (!string.IsNullOrEmpty(groupDetails.Description) && groupDetails.Description.Length > 150)
      {
        if (groupIsNew)
        {
          this.RemoveNewGroup(group);
        }

        if (errorResult.Code == 0)
        {
          errorResult.Code = 12;
          errorResult.Text = "Die Beschreibung darf maximal 150 Zeichen lang sein.";
        }

        return Content(JsonConvert.SerializeObject(errorResult), "application/json");
      }

      // ParentId 0 leaves the group without a parent because the links were cleared above.
      if (groupDetails.ParentId > 0)
      {
        group.tblGROUP1.Add(this.timecardDB.tblGROUP.Find(groupDetails.ParentId));
      }

      // set flags for changes
      bool saveUser = false;
      // Each flag selects one section to write; a section whose flag stays false is left as
      // stored.
      bool saveMail = false;
      bool saveCalAddr = false;
      bool saveDept = false;
      bool saveAbsAppCreate = false;
      bool saveTRec = false;
      bool saveAbsAppNext = false;
      bool saveAbsAppApprove = false;
      bool saveInconsistentGroup = false;
      bool saveAbsAppNextReminder = false;
      bool saveAbsAppCreateReminder = false;
      bool saveAbsAppReject = false;
      bool saveGroupMessageProfile = false;

      // set all changes if no field changes are reported
      if (groupDetails.Changes == null)
      {
        saveUser = true;
        saveMail = true;
        saveCalAddr = true;
        saveDept = true;
        saveAbsAppCreate = true;
        saveTRec = true;
        saveAbsAppNext = true;
        saveAbsAppCreateReminder = true;
        saveAbsAppApprove = true;
        saveAbsAppReject = true;
        saveInconsistentGroup = true;
        saveAbsAppNextReminder = true;
        saveGroupMessageProfile = true;
      }
      else if (groupDetails.Changes.Count > 0)
      {
        // Names that start with person, supervisor or freefield are reduced to that prefix, other
        // names are used as they are, and unknown names set no flag; for example "person-x"
        // becomes "person" and sets saveTRec.
        for (int i = 0; i < groupDetails.Changes.Count; i++)
        {
          string changeType = groupDetails.Changes[i];
          if (changeType != null && changeType != "")
          {
            if (changeType.StartsWith("person"))
            {
              changeType = "person";
            }
            else if (changeType.StartsWith("supervisor"))
            {
              changeType = "supervisor";
            }
            else if (changeType.StartsWith("freefield"))
            {
              changeType = "freefield";
            }
            // else copy changeType

            switch (changeType)
            {
              // Free field and exchange sync option changes set saveUser, and saveUser drives the
              // free field update below.
              case "freefield":
              case "exsync-event":
              case "exsync-state":
              case "exsync-categories":
              case "exsync-private":
                saveUser = true;
                break;
              case "exsync-email":
                saveMail = true;
                break;
              case "exsync-calendar":
                saveCalAddr = true;
                break;
              case "group-leaders":
                saveDept = true;
                break;
              case "person":
              case "supervisor":
              case "holiday-first-at":
              case "button-calcs":
              case "has-timerecording-profile":
                saveTRec = true;
                break;
              case "message-profile-abs-create":
                saveAbsAppCreate = true;
                break;
              case "message-profile-abs-next":
                saveAbsAppNext = true;
                break;
              case "message-profile-abs-create-reminder":
                saveAbsAppCreateReminder = true;
                break;

              case "message-profile-abs-approve":
                saveAbsAppApprove = true;
                break;
              case "message-profile-abs-reject":
                saveAbsAppReject = true;
                break;

              case "message-profile-inco":
                saveInconsistentGroup = true;
                break;
              case "message-profile-abs-next-reminder":
                saveAbsAppNextReminder = true;
                break;
              case "message-profile-notifications":
                saveGroupMessageProfile = true;
                break;
            }
          }
        }
      }

      ///////////
      // Save Freefields if saveUser is set to true
      if (groupDetails.FreeFields != null && saveUser)
      {
        // Each submitted free field updates the stored value with the same FreeFieldId or adds a
        // new row; a null value is stored as an empty string, and fields not submitted are left
        // untouched.
        for (int i = 0; i < groupDetails.FreeFields.Length; i++)
        {
          tblFREEFIELD_GROUP entity = group.tblFREEFIELD_GROUP.Where(t => t.refFreeField == groupDetails.FreeFields[i].FreeFieldId).FirstOrDefault();

          if (entity != null)
          {
            entity.Value = groupDetails.FreeFields[i].Value ?? string.Empty;
          }
          else
          {
            entity = new tblFREEFIELD_GROUP { refFreeField = groupDetails.FreeFields[i].FreeFieldId, Value = groupDetails.FreeFields[i].Value ?? string.Empty };
            group.tblFREEFIELD_GROUP.Add(entity);
          }
        }
      }
      // Save tblEMAIL if saveMail is set to true
      // Destroys old and inserts new entries
      if (saveMail)
      {
        // A null or empty email list deletes all ExchangeSync emails of the group; a list whose
        // first entry is an empty string leaves the stored emails unchanged.
        if (groupDetails.ExchSyncCalEmails != null && groupDetails.ExchSyncCalEmails.Count > 0)
        {
          if (!groupDetails.ExchSyncCalEmails[0].Equals(""))
          {
            List<tblEMAIL> emailAddresses = group.tblEMAIL.Where(t => t.eMailAddressType == (int)TcEntity.eMailAddressType.ExchangeSync).ToList();
            // With no ExchangeSync emails stored yet, every submitted address is added after
            // trimming.
            if (emailAddresses.Count == 0)
            {
              foreach (string exchSyncCalEmail in groupDetails.ExchSyncCalEmails)
              {
                group.tblEMAIL.Add(new tblEMAIL { Name = string.Empty, Email = exchSyncCalEmail.Trim(), eMailAddressType = (int)TcEntity.eMailAddressType.ExchangeSync });
              }
            }
            else
            {

              // Only submitted addresses not already stored, compared after trimming, are added;
              // then stored addresses missing from the list are marked deleted. Example: stored a
              // and b, submitted b and c, so c is added and a is deleted.
              foreach (string exchSyncCalEmail in groupDetails.ExchSyncCalEmails.Where(t => !emailAddresses.Any(e => e.Email == t.Trim())).ToList())
              {
                group.tblEMAIL.Add(new tblEMAIL { Name = string.Empty, Email = exchSyncCalEmail.Trim(), eMailAddressType = (int)TcEntity.eMailAddressType.ExchangeSync });
              }
              //Remove all old emails with same ID but different account
              foreach (tblEMAIL at in emailAddresses.Where(t => !groupDetails.ExchSyncCalEmails.Contains(t.Email)).ToList())
              {
                // Setting the entry state to Deleted removes the row at the final save.
                this.timecardDB.Entry(at).State = System.Data.Entity.EntityState.Deleted;
              }
            }
          }
        }
        else
        {
          foreach (tblEMAIL at in group.tblEMAIL.Where(t => t.eMailAddressType == (int)TcEntity.eMailAddressType.ExchangeSync).ToList())
          {
            this.timecardDB.Entry(at).State = System.Data.Entity.EntityState.Deleted;
          }
        }
      }
      // Save tblCALENDAR_ADDRESS if saveCalAddr is set to true
      // Destroys old and inserts new entries
      if (saveCalAddr)
      {
        // Calendar addresses follow the same rules as the emails: a null or empty list deletes all
        // ExchangeSync calendars, and a first entry of "" changes nothing.
        if (groupDetails.ExchSyncCalCalendars != null && groupDetails.ExchSyncCalCalendars.Count > 0)
        {
          if (!groupDetails.ExchSyncCalCalendars[0].Equals(""))
          {
            List<tblCALENDAR_ADDRESS> calendarAddresses = group.tblCALENDAR_ADDRESS.Where(t => t.eCalendarAddressType == (int)TcEntity.eCalendarAddressType.ExchangeSync).ToList();
            if(calendarAddresses.Count == 0)
            {
              foreach (string exchSyncCalCalendar in groupDetails.ExchSyncCalCalendars)
              {
                group.tblCALENDAR_ADDRESS.Add(new tblCALENDAR_ADDRESS { CalendarAddress = exchSyncCalCalendar.Trim(), eCalendarAddressType = (int)TcEntity.eCalendarAddressType.ExchangeSync });
              }

            }
            else
            {
              // New calendar addresses are compared with the stored ones after trimming, then
              // stored ones no longer submitted are marked deleted.
              foreach (string exchSyncCalCalendar in groupDetails.ExchSyncCalCalendars.Where(t => !calendarAddresses.Any(e => e.CalendarAddress == t.Trim())).ToList())
              {
                group.tblCALENDAR_ADDRESS.Add(new tblCALENDAR_ADDRESS { CalendarAddress = exchSyncCalCalendar.Trim(), eCalendarAddressType = (int)TcEntity.eCalendarAddressType.ExchangeSync });
              }
              //Remove all old calendar addresses that are no longer in the list

              foreach (tblCALENDAR_ADDRESS at in calendarAddresses.Where(t => !groupDetails.ExchSyncCalCalendars.Contains(t.CalendarAddress)).ToList())
              {
                this.timecardDB.Entry(at).State = System.Data.Entity.EntityState.Deleted;
              }
            }
          }
        }
        else
        {
          foreach (tblCALENDAR_ADDRESS at in group.tblCALENDAR_ADDRESS.Where(t => t.eCalendarAddressType == (int)TcEntity.eCalendarAddressType.ExchangeSync).ToList())
          {
            this.timecardDB.Entry(at).State = System.Data.Entity.EntityState.Deleted;
          }
        }
      }

      // Save ltblPERSON_GROUPS if the group members have changed
      if (groupDetails.GroupMembersChanged)
      {
        List<int> grpMembers = groupDetails.GroupMembers;
        if(grpMembers!= null)
        {
          foreach (int pId in grpMembers)
          {
            // A member gets a new row only if there is no open plain membership for that person,
            // which keeps duplicates out when the same list is sent twice.
            if (!group.ltblPERSON_GROUPS.Where(s => s.refPerson == pId && s.refGroup == group.Id && !s.Leader && !s.IsDefault && !s.ValidTo.HasValue).Any())
            {
              var groupMember = new ltblPERSON_GROUPS { refGroup = group.Id, refPerson = pId, Leader = false, IsDefault = false };
              // The new membership starts on the date part of GroupMembersChangeDate and stays
              // open with ValidTo null.
              groupMember.ValidFrom = groupDetails.GroupMembersChangeDate.Date;
              groupMember.ValidTo = null;
              this.timecardDB.ltblPERSON_GROUPS.Add(groupMember);
            }
          }
        }

        // delete entries not in list
        List<ltblPERSON_GROUPS> entityPersonGroupsList = group.ltblPERSON_GROUPS.Where(s => s.refGroup == group.Id && !s.Leader && !s.IsDefault && !s.tblGROUP.Generated && !s.ValidTo.HasValue).ToList();
        List<int> members = new List<int>();
        if (groupDetails.GroupMembers != null)
        {
          members = groupDetails.GroupMembers;
        }
        foreach (ltblPERSON_GROUPS entity in entityPersonGroupsList)
        {
            // Removed members are closed, not deleted, so the history in GetGroupHistory keeps
            // them; a change date D gives ValidTo D minus one day, and a null member list closes
            // every open membership.
            if (!members.Contains(entity.refPerson))
            {
                var dt = groupDetails.GroupMembersChangeDate.Date;
                entity.ValidTo = dt.AddDays(-1);
            }
        }
      }
      // Save ltblPERSON_GROUPS with leader attribute set to on if saveDept is set to true
      if (saveDept)
      {
        // add new one into timecardDB
        if (groupDetails.GroupLeaders != null)
        {
          List<int> leaders = groupDetails.GroupLeaders;
          if(leaders != null)
          {
            foreach (int pId in leaders)
            {
              // A person already holding a leader row is skipped, so only new leaders get a row,
              // starting today and open ended.
              if (!group.ltblPERSON_GROUPS.Where(s => s.refPerson == pId && s.refGroup == group.Id && s.Leader && !s.IsDefault).OrderBy(p=>p.Id).Select(s=>s.refPerson).Any())
              {
                    var groupMember = new ltblPERSON_GROUPS { refGroup = group.Id, refPerson = pId, Leader = true, IsDefault = false, ValidFrom = DateTime.Today, ValidTo = null };
                    this.timecardDB.ltblPERSON_GROUPS.Add(groupMember);
              }
            }
          }
        }

        // delete entries not in list
        List<ltblPERSON_GROUPS> entityPersonGroupsList = group.ltblPERSON_GROUPS.Where(s => s.refGroup == group.Id && s.Leader).ToList();
        List<int> members = new List<int>();
        if (groupDetails.GroupLeaders != null)
        {
          members = groupDetails.GroupLeaders;
        }
        foreach (ltblPERSON_GROUPS entity in entityPersonGroupsList)
        {
          if (!members.Contains(entity.refPerson))
          {
            this.timecardDB.Entry(entity).State = System.Data.Entity.EntityState.Deleted;
          }
        }        
      }


      // Save tblTREC_PROFILE if saveTRec is set to true
      if (saveTRec)
      {
        // The group's first time recording profile is the one that is edited or removed.
        tblTREC_PROFILE tRecProfile = group.tblTREC_PROFILE.FirstOrDefault();

        if (groupDetails.HasTrProfile)
        {
          #region validate input

          // A supervisor group of 0 is replaced by this group's own Id, which for a new group is
          // the Id the placeholder received.
          if (groupDetails.TimeRecording.Supervisor1Group == 0)
          {
            groupDetails.TimeRecording.Supervisor1Group = group.Id;
          }

          if (groupDetails.TimeRecording.Supervisor2Group == 0)
          {
            groupDetails.TimeRecording.Supervisor2Group = group.Id;
          }

          if (groupDetails.TimeRecording.Supervisor3Group == 0)
          {
            groupDetails.TimeRecording.Supervisor3Group = group.Id;
          }
          #endregion validate input

          // A missing profile is created and attached to the group; it is written at the final
          // save.
          if (tRecProfile == null)
          {
            tRecProfile = new tblTREC_PROFILE { refGroup = group.Id, refPerson = null };
            group.tblTREC_PROFILE.Add(tRecProfile);
          }

          try
          {
            // Any exception from SetTimeRecordingProfile ends the request with code 13 and the
            // exception message, removing a new group's placeholder first.
            TimerecordingController.SetTimeRecordingProfile(this.timecardDB, tRecProfile, groupDetails.TimeRecording);
          }
          catch (Exception e)
          {
            if (groupIsNew)
            {
              this.RemoveNewGroup(group);
            }

            if (errorResult.Code == 0)
            {
              errorResult.Code = 13;
              errorResult.Text = e.Message;
            }

            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
          }
        }
        else
        {
          // Removing the profile is refused with code 15 while any membership row of the group is
          // flagged IsDefault; otherwise the profile is marked deleted.
          bool trecUsed = group.ltblPERSON_GROUPS.Where(l => l.IsDefault).Any();
          if(tRecProfile != null) { 
            if (trecUsed)
            {
              if (errorResult.Code == 0)
              {
                errorResult.Code = 15;
                errorResult.Text = Group.Group.TrecMustNotBeDeleted;
              }
              return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }
            this.timecardDB.Entry(tRecProfile).State = System.Data.Entity.EntityState.Deleted;
          }
        }
      }
      // Each flagged message category is synced through ChangeMessageProfile; a null id becomes 0,
      // which removes the stored link for that category.
      try
      {
        if (saveAbsAppCreate)
        {
          ChangeMessageProfile(groupDetails.TimeRecording.MessageProfileIdAbsAppCreate ?? 0, 
              group.Id, (int) MessageProfileCategory.AbsenceApplicationCreate);
        }

        if (saveAbsAppCreateReminder)
        {
            ChangeMessageProfile(groupDetails.TimeRecording.MessageProfileIdAbsAppCreateReminder ?? 0,
                group.Id, (int)MessageProfileCategory.AbsenceApplicationCreateReminder);
        }
        if (saveAbsAppApprove)
        {
          ChangeMessageProfile(groupDetails.TimeRecording.MessageProfileIdAbsAppApprove ?? 0,
                  group.Id, (int) MessageProfileCategory.AbsenceApplicationApprove);
        }
        if (saveAbsAppReject)
        {
          ChangeMessageProfile(groupDetails.TimeRecording.MessageProfileIdAbsAppReject ?? 0,
                  group.Id, (int) MessageProfileCategory.AbsenceApplicationReject);
        }
        if (saveInconsistentGroup)
        {
          ChangeMessageProfile(groupDetails.TimeRecording.MessageProfileIdInconsistent ?? 0,
                  group.Id, (int) MessageProfileCategory.Inconsistent);
        }
        if (saveAbsAppNext)
        {
          ChangeMessageProfile(groupDetails.TimeRecording.MessageProfileIdAbsAppNextSupervisor ?? 0,
                  group.Id, (int) MessageProfileCategory.AbsenceApplicationForwardToNextSupervisor);
        }
        if (saveAbsAppNextReminder)
        {
            ChangeMessageProfile(groupDetails.TimeRecording.MessageProfileIdAbsAppNextSupervisorReminder ?? 0,
                group.Id, (int)MessageProfileCategory.AbsenceApplicationForwardToNextSupervisorReminder);
        }
        if (saveGroupMessageProfile)
        {
          ChangeMessageProfile(groupDetails.TimeRecording.MessageProfileIdNotifications ?? 0,
                  group.Id, (int) MessageProfileCategory.HrNotification);
        }
      }
      catch (Exception e)
      {
        // A failure here records code 14 but does not return, so the final save still runs.
        if (errorResult.Code == 0)
        {
          errorResult.Code = 14;
          errorResult.Text = e.Message;
        }
      }
      // The final save commits every tracked change made above: fields, parent, free fields,
      // addresses, memberships, leaders, profile and message links.
      DbHelper.SaveChanges(this.timecardDB, errorResult, "Fehler beim Einfügen oder Ändern der Gruppe",true);
      
      // The Id is written after saving so a newly created group reports the Id assigned by the
      // database.
      errorResult.Id = group.Id;
      return Content(JsonConvert.SerializeObject(errorResult), "application/json");
    }

    /// <summary>
    /// Keeps at most one link per group and category: a positive id that differs replaces the link
    /// by removing it and adding a new row, the same id changes nothing, a missing link is
    /// inserted, and 0 or less removes any link. Example: stored 4, selected 7 gives one row with
    /// 7; selected 0 gives none.
    /// </summary>
    private void ChangeMessageProfile(int selectedProfileID, int groupId, int category)
    {
      // The lookup goes to the database, so it finds links stored before this request and not ones
      // added earlier in it.
      ltblGROUP_MESSAGEPROFILE foundIt = this.timecardDB.ltblGROUP_MESSAGEPROFILE.Where(x => x.refGroup == groupId && x.Category == category).FirstOrDefault();

      if (selectedProfileID > 0)
      {
        // entry already exists
        if (foundIt != null)
        {
          // change message profile
          if (foundIt.refMessageProfile != selectedProfileID)
          {
            this.timecardDB.ltblGROUP_MESSAGEPROFILE.Remove(foundIt);
            ltblGROUP_MESSAGEPROFILE newEntry = new ltblGROUP_MESSAGEPROFILE();
            newEntry.refGroup = groupId;
            newEntry.refMessageProfile = selectedProfileID;
            newEntry.Category = category;
            this.timecardDB.ltblGROUP_MESSAGEPROFILE.Add(newEntry);
          }

        }
        else
        {
          // insert new group message profile
          ltblGROUP_MESSAGEPROFILE newEntry = new ltblGROUP_MESSAGEPROFILE();
          newEntry.refGroup = groupId;
          newEntry.refMessageProfile = selectedProfileID;
          newEntry.Category = category;
          this.timecardDB.ltblGROUP_MESSAGEPROFILE.Add(newEntry);
        }
      }
      else
      {
        // remove group - or person- message profile
        if (foundIt != null)
        {
          this.timecardDB.ltblGROUP_MESSAGEPROFILE.Remove(foundIt);
        }
      }
    }

    /// <summary>
    /// Deletes a placeholder created in this request and saves at once; the throwaway result object
    /// keeps this save from changing the caller's errorResult.
    /// </summary>
    private void RemoveNewGroup(tblGROUP group)
    {
      this.timecardDB.tblGROUP.Remove(group);
      ErrorResultView errorResult = new ErrorResultView { Code = 0, Text = "dummy" };
      DbHelper.SaveChanges(this.timecardDB, errorResult, "delete",true);
    }
    #endregion GroupController ChangeInternal

    #region GroupController Delete
    /// <summary>
    /// Also requires an anti-forgery token. A group is only deleted when it still exists (else code
    /// 11), has no non-leader members (else code 10) and has no supervisor, access profile or
    /// application group links (else code 12).
    /// </summary>
    [TcUserAuthorizationFilter(Function = Function.DnGroup, Operations = Operation.Delete)]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public ActionResult Delete(int Id)
    {
      ErrorResultView errorResult = new ErrorResultView { Code = 0, Text = "Die ausgewählte Gruppe wurde gelöscht." };

      tblGROUP group = this.timecardDB.tblGROUP.Find(Id);

      if (group == null)
      {
        errorResult.Code = 11;
        errorResult.Text = "Zu löschende Gruppe existiert nicht mehr.";
        return Content(JsonConvert.SerializeObject(errorResult), "application/json");
      }

      if (group.ltblPERSON_GROUPS.Where(t => !t.Leader).Any())
      {
        errorResult.Code = 10;
        errorResult.Text = "Die zu löschende Gruppe wird verwendet und kann daher nicht gelöscht werden.";
        return Content(JsonConvert.SerializeObject(errorResult), "application/json");
      }

      if (group.tblSUPERVISOR.Any() || group.ltblAC_PROFILE.Any() || group.ltblPERSON_APPLICATIONGROUPS.Any())
      {
        errorResult.Code = 12;
        errorResult.Text = "Die zu löschende Gruppe wird verwendet und kann daher nicht gelöscht werden.";
        return Content(JsonConvert.SerializeObject(errorResult), "application/json");
      }

      // remove person-group relation (leader)
      foreach (ltblPERSON_GROUPS delEntry in this.timecardDB.ltblPERSON_GROUPS.Where(t => t.refGroup == group.Id).ToList())
      {
        this.timecardDB.ltblPERSON_GROUPS.Remove(delEntry);
      }

      // remove emails
      foreach (tblEMAIL email in this.timecardDB.tblEMAIL.Where(t => t.refGroup == group.Id).ToList())
      {
        this.timecardDB.tblEMAIL.Remove(email);
      }
      // remove ExhangeSync calendar addresses
      foreach (tblCALENDAR_ADDRESS calAddr in this.timecardDB.tblCALENDAR_ADDRESS.Where(t => t.refGroup == group.Id).ToList())
      {
        this.timecardDB.tblCALENDAR_ADDRESS.Remove(calAddr);
      }
      // remove group
      this.timecardDB.Entry(group).State = System.Data.Entity.EntityState.Deleted;

      DbHelper.SaveChanges(this.timecardDB, errorResult, "Fehler beim Löschen der Gruppe", true);

      return Content(JsonConvert.SerializeObject(errorResult), "application/json");
    }
    #endregion GroupController Delete

    #region internal class GroupPersonGroup
    /// <summary>
    /// Pairs a group entity with one of its person-group rows.
    /// </summary>
    internal class GroupPersonGroup
    {
      public tblGROUP grp { get; set; }

      public ltblPERSON_GROUPS grpPersonGroups { get; set; }
    }
    #endregion internal class GroupPersonGroup
  }
}
