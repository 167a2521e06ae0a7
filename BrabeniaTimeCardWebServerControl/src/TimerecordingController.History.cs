/*
 * Serves two read-only JSON endpoints that let a client browse a person's time-recording profile
 * history. GetTRecHistory lists the person's own profiles and default group memberships. Group
 * entries carry the negated membership id. GetHistory accepts one of those ids: a negative id is
 * mapped back to the membership's group profile, the caller's rights are checked against the
 * owning person, and each schedule row of that profile becomes one labelled history line. Both
 * methods read the Webclient from session, limit access through DbHelper.GetAllowedPersons, query
 * timecardDB and return Newtonsoft.Json output as application/json content.
 */
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.General;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class TimerecordingController : TcDbController
    {
        /// <summary>
        /// Builds the list of profile periods for person id, each with From, To, Type and
        /// GroupName, sorted by start date. The Id of each row is what GetHistory expects: a
        /// positive tblTREC_PROFILE id for a personal profile, or a negated ltblPERSON_GROUPS id
        /// for a group membership.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Timerecording, Operations = Operation.Read)]
        public ActionResult GetTRecHistory(int? id)
        {
            // A missing id returns an empty JSON array ("[]") instead of an error, so the client
            // always receives a list.
            if (!id.HasValue)
            {
                List<TRecProfileHistoryView> result0 = new List<TRecProfileHistoryView>();
                return Content(JsonConvert.SerializeObject(result0), "application/json");
            }

            // The right flags decide which persons GetAllowedPersons returns. Customize and Modify
            // are both queried and passed on as separate arguments.
            Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
            bool clientRight = webclient.IsFunctionAllowed(Function.Timerecording, Operation.Customize);
            bool userRight = webclient.IsFunctionAllowed(Function.Timerecording, Operation.Modify);
            List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, clientRight, userRight, true);
            // The rights check runs only for positive ids. An id of 0 or below skips the check,
            // and the queries below then run with that value.
            if (!allowedPersons.Contains(id.Value) && id.Value > 0)
            {
                // A person outside the allowed list aborts the request with the
                // TRecProfileHistoryRights resource text as the exception message.
                throw new Exception(Brabenia.TimeCard.Timerecording.Timerecording.TRecProfileHistoryRights);
            }

            List<TRecProfileHistoryView> result = new List<TRecProfileHistoryView>();
            // Only profiles attached directly to the person (no refGroup) are listed here. They
            // get Type 0 and an empty group name.
            foreach (tblTREC_PROFILE t in timecardDB.tblTREC_PROFILE.Where(t => t.refPerson == id.Value && !t.refGroup.HasValue))
            {
                DateTime? validFrom = t.ValidFrom;
                TRecProfileHistoryView historyView = new TRecProfileHistoryView
                {
                    Id = t.Id,
                    From = validFrom,
                    To = t.ValidTo,
                    Type = 0,
                    GroupName = string.Empty
                };
                result.Add(historyView);
            }

            // Default group memberships follow with Type 1 and the group's name. The Id is negated
            // so it cannot be confused with a profile id. For example, membership 7 is returned as
            // -7, and GetHistory(-7) later finds membership 7 again.
            foreach (ltblPERSON_GROUPS t in timecardDB.ltblPERSON_GROUPS.Where(t => t.refPerson == id &&
                t.IsDefault))
            {
                DateTime? validFrom = t.ValidFrom;
                var historyView = new TRecProfileHistoryView
                {
                    Id = -t.Id,
                    From = validFrom,
                    To = t.ValidTo,
                    Type = 1,
                    GroupName = t.tblGROUP.Name
                };
                result.Add(historyView);
            }

            // OrderBy on the nullable From places entries without a start date first, then orders
            // the rest chronologically. Personal and group rows are interleaved by date.
            List<TRecProfileHistoryView> sortResult = result.OrderBy(t => t.From).ToList();
            ContentResult jsonResult = Content(JsonConvert.SerializeObject(sortResult), "application/json");
            return jsonResult;
        }

        /// <summary>
        /// Turns every schedule row of one time-recording profile into a TimeRecordingHistoryView
        /// with a localized Type label and a readable Value, sorted by schedule id. Id follows the
        /// sign convention of GetTRecHistory. A null Id returns an empty array.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Timerecording, Operations = Operation.Read)]
        public ActionResult GetHistory(int? Id)
        {
            List<TimeRecordingHistoryView> result = new List<TimeRecordingHistoryView>();
            if (Id.HasValue)
            {
                int refTrecprofile = Id.Value;
                int? profilePerson = null;
                // A negative id stands for a group membership. Its absolute value is the
                // ltblPERSON_GROUPS id, and the schedules are read from the profile belonging to
                // that membership's group.
                if (refTrecprofile < 0)
                {
                    ltblPERSON_GROUPS personGroup = timecardDB.ltblPERSON_GROUPS.Where(a => a.Id == Id.Value * -1).FirstOrDefault();
                    if (personGroup != null)
                    {
                        profilePerson = personGroup.refPerson;
                        // The first profile found for the group is used. If the group has none,
                        // refTrecprofile keeps the negative value, and the schedule query below
                        // runs with it.
                        tblTREC_PROFILE trecProfile = timecardDB.tblTREC_PROFILE.Where(t => t.refGroup == personGroup.refGroup).FirstOrDefault();
                        if (trecProfile != null)
                        {
                            refTrecprofile = trecProfile.Id;
                        }
                    }
                }
                else
                {
                    // For a positive id, the owner comes from the profile's refPerson. This is
                    // null when the profile has no person or the id is not found, and then the
                    // rights check below is skipped.
                    profilePerson = timecardDB.tblTREC_PROFILE.Where(s => s.Id == refTrecprofile).Select(s => s.refPerson).FirstOrDefault();
                }

                // Rights are checked only when an owning person with a positive id is known. The
                // check uses the same Customize/Modify flags as GetTRecHistory.
                if (profilePerson.HasValue && profilePerson.Value > 0)
                {
                    Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
                    bool clientRight = webclient.IsFunctionAllowed(Function.Timerecording, Operation.Customize);
                    bool userRight = webclient.IsFunctionAllowed(Function.Timerecording, Operation.Modify);
                    List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, clientRight, userRight, true);
                    if (!allowedPersons.Contains(profilePerson.Value))
                    {
                        throw new Exception(Brabenia.TimeCard.Timerecording.Timerecording.TRecProfileHistoryRights);
                    }
                }
                // Each schedule entry of the resolved profile yields at most one history line.
                // AsNoTracking reads the rows without adding them to the context's change tracker.
                foreach (tblSCHEDULE t in timecardDB.tblSCHEDULE.AsNoTracking().Where(t => t.refTRecProfile == refTrecprofile))
                {
                    TimeRecordingHistoryView timeRecordingView = new TimeRecordingHistoryView
                    {
                        Id = t.Id,
                        From = t.ValidFrom,
                        To = t.ValidTo,
                        TypeId = t.eScheduleTask,
                        CreatedAt = t.Created
                    };
                    // The profile row is needed later by the TargetHours case, which passes its Id
                    // to GetLastCreatedSchedule.
                    tblTREC_PROFILE trecPofile = timecardDB.tblTREC_PROFILE.Where(s => s.Id == refTrecprofile).FirstOrDefault();
                    if (trecPofile != null)
                    {
                        if (trecPofile.refPerson.HasValue)
                        {
                            tblPERSON person = timecardDB.tblPERSON.Where(s => s.Id == trecPofile.refPerson.Value).FirstOrDefault();
                            if (person != null)
                            {
                                tblEMPLOYEE employee = person.tblEMPLOYEE.FirstOrDefault();
                                if (employee != null)
                                {
                                    DateTime? recordingbegin = employee.RecordingBegin;
                                }
                            }
                        }
                    }

                    // Task values not listed below leave Type and Value unset, but the view is
                    // still added to the result.
                    switch ((ScheduleTask)t.eScheduleTask)
                    {
                        case ScheduleTask.WorkingTimeProfile:
                            // Each case has its own try/catch. A broken row only gets a fixed
                            // German fallback message in Value and a debug log entry with the
                            // exception serialized as JSON, and the rest of the history is still
                            // returned.
                            try
                            {
                                timeRecordingView.Type = Brabenia.TimeCard.Timerecording.Timerecording.WorkingtimeProfile;
                                tblWORKING_PROFILE workingProfile = t.tblWORKING_PROFILE.FirstOrDefault();
                                if (workingProfile != null)
                                {
                                    timeRecordingView.Value = workingProfile.Name;
                                    // When the working profile's eTargetType is 2, its target
                                    // hours are kept in a separate TargetHours schedule. That
                                    // value is appended to the profile name.
                                    if (workingProfile.eTargetType == 2)
                                    {
                                        // Schedules created within ±10 seconds of each other count
                                        // as one change. For example, a working profile created at
                                        // 12:00:05 pairs with target hours created at 12:00:12 (7
                                        // s apart).
                                        DateTime dMin = t.Created.AddSeconds(-10);
                                        DateTime dMax = t.Created.AddSeconds(10);
                                        tblSCHEDULE targetHours = timecardDB.tblSCHEDULE.Where(s => s.refTRecProfile == refTrecprofile && s.eScheduleTask == (int)ScheduleTask.TargetHours && s.Created >= dMin && s.Created <= dMax).FirstOrDefault();
                                        if (targetHours != null)
                                        {
                                            // The first decimal value is cast to float and
                                            // formatted with the current culture. A value of 38.5
                                            // yields "Name (38.5 h)", or "38,5" under a German
                                            // culture.
                                            float targetHour = (float)targetHours.ltblSCHEDULE_DECIMAL.FirstOrDefault().Value;
                                            timeRecordingView.Value += " (" + targetHour.ToString() + " h)";
                                        }
                                    }
                                }
                                else
                                {
                                    // A schedule with no linked working profile gets a fixed
                                    // message instead of a name. Value is otherwise left empty.
                                    timeRecordingView.Value = "Ungültiger Wert für Arbeitszeitprofil: Kein Arbeitszeitprofil gefunden.Bitte prüfen Sie Einstellungen.";
                                }
                            }
                            catch (Exception e)
                            {
                                timeRecordingView.Value = "Ungültiger Wert für Arbeitszeitprofil: Bitte prüfen Sie Einstellungen.";
                                log.Debug("Error calculation history workingprofile: " + JsonConvert.SerializeObject(e));
                            }
                            break;
                        case ScheduleTask.TargetHours:
                            try
                            {
                                DateTime dMin = t.Created.AddSeconds(-10);
                                DateTime dMax = t.Created.AddSeconds(10);
                                // If a working-profile schedule was created within the same
                                // 10-second window, that entry already shows these hours (see the
                                // eTargetType branch above), so this TargetHours row is dropped.
                                bool targetChange = timecardDB.tblSCHEDULE.Where(s => s.refTRecProfile == refTrecprofile && s.eScheduleTask == (int)ScheduleTask.WorkingTimeProfile && s.Created >= dMin && s.Created <= dMax).Any();
                                if (!targetChange)
                                {
                                    // A standalone target-hours change is shown under the
                                    // working-profile label. It uses the name of the working
                                    // profile last created for this profile as of the change's
                                    // start date, followed by the hours.
                                    tblSCHEDULE lastSchedule0 = DbHelper.GetLastCreatedSchedule(timecardDB, trecPofile.Id, t.ValidFrom.Date, (int)ScheduleTask.WorkingTimeProfile);
                                    tblWORKING_PROFILE workingProfile = lastSchedule0.tblWORKING_PROFILE.FirstOrDefault();
                                    if (workingProfile != null)
                                    {
                                        timeRecordingView.Value = workingProfile.Name;
                                    }
                                    timeRecordingView.Type = Brabenia.TimeCard.Timerecording.Timerecording.WorkingtimeProfile;
                                    // Value may still be null here if no working profile was
                                    // found. Appending then yields just " (x h)", because string
                                    // concatenation treats null as empty.
                                    float targetHour = (float)t.ltblSCHEDULE_DECIMAL.FirstOrDefault().Value;
                                    timeRecordingView.Value += " (" + targetHour.ToString() + " h)";
                                }
                                else
                                {
                                    // Setting the view to null is the signal checked before
                                    // adding, so the merged TargetHours row never appears in the
                                    // result.
                                    timeRecordingView = null;
                                }
                            }
                            catch (Exception e)
                            {
                                timeRecordingView.Value = "Ungültiger Wert für Sollzeit: Bitte prüfen Sie Einstellungen.";
                                log.Debug("Error calculation history targethours: " + JsonConvert.SerializeObject(e));
                            }
                            break;
                        case ScheduleTask.CalculationAccounts:
                            try
                            {
                                timeRecordingView.Type = Brabenia.TimeCard.Timerecording.Timerecording.CalculationAccounts;
                                timeRecordingView.Value = string.Empty;
                                // The calculation accounts come from the first multiple-value row.
                                // Their names are joined, for example "Overtime, Night".
                                tblSCHEDULE_MULTIPLE multiple = t.tblSCHEDULE_MULTIPLE.FirstOrDefault();
                                if (multiple != null)
                                {
                                    foreach (ltblSCHEDULE_CALCULATION calculations in multiple.ltblSCHEDULE_CALCULATION)
                                    {
                                        // Find looks up each referenced calculation by key. Ids
                                        // with no matching row are skipped silently.
                                        tblCALCULATION cal = timecardDB.tblCALCULATION.Find(calculations.refCalculation);
                                        if (cal != null)
                                        {
                                            // A separator is written only after the first name, so
                                            // no leading or trailing comma appears.
                                            if (!string.IsNullOrEmpty(timeRecordingView.Value))
                                            {
                                                timeRecordingView.Value += ", ";
                                            }
                                            timeRecordingView.Value += cal.Name;
                                        }
                                    }
                                }
                                else
                                {
                                    timeRecordingView.Value = "Ungültiger Wert für Kalkulationkonten: Bitte prüfen Sie Einstellungen.";
                                    log.Debug("Error calculation calculation: schedule_multiple not found");
                                }
                            }
                            catch (Exception e)
                            {
                                timeRecordingView.Value = "Ungültiger Wert für Kalkulationkonten: Bitte prüfen Sie Einstellungen.";
                                log.Debug("Error calculation calculation: " + JsonConvert.SerializeObject(e));
                            }
                            break;
                        case ScheduleTask.HolidayProfile:
                            try
                            {
                                timeRecordingView.Type = Brabenia.TimeCard.Timerecording.Timerecording.PublicHolidayProfile;
                                // If no holiday profile is linked, FirstOrDefault returns null and
                                // reading Name throws. The catch then sets the fallback text.
                                timeRecordingView.Value = t.tblHOLIDAY_PROFILE.FirstOrDefault().Name;
                            }
                            catch (Exception e)
                            {
                                timeRecordingView.Value = "Ungültiger Wert für Feiertagsprofil: Bitte prüfen Sie Einstellungen.";
                                log.Debug("Error calculation holidayprofile: " + JsonConvert.SerializeObject(e));
                            }
                            break;
                        case ScheduleTask.VacationPerYear:
                            try
                            {
                                timeRecordingView.Type = Brabenia.TimeCard.Timerecording.Timerecording.VacationPerYear;
                                ltblSCHEDULE_LEAVE leaveTable = t.ltblSCHEDULE_LEAVE.FirstOrDefault();
                                if (leaveTable != null)
                                {
                                    // Day-based leave shows the raw count with a singular label
                                    // for exactly 1 and a plural label otherwise. For example, 30
                                    // yields "30 Days".
                                    if (leaveTable.eType == (int)LeaveType.Day)
                                    {
                                        if (leaveTable.Leave == 1)
                                        {
                                            timeRecordingView.Value = leaveTable.Leave.ToString() + " " + Brabenia.TimeCard.General.General.Day;
                                        }
                                        else
                                        {
                                            timeRecordingView.Value = leaveTable.Leave.ToString() + " " + Brabenia.TimeCard.General.General.Days;
                                        }
                                    }
                                    else
                                    {
                                        // Any other leave type stores seconds, converted to hours.
                                        // For example, 27000 / 3600 = 7.5, shown as "7.5 Hours".
                                        double leaveHours = leaveTable.Leave / 3600d;
                                        timeRecordingView.Value = leaveHours.ToString() + " " + Brabenia.TimeCard.General.General.Hours;
                                    }
                                    // The refill start is appended in parentheses. An eFirstAt
                                    // value outside the four listed cases adds no suffix.
                                    switch ((LeaveStarting)leaveTable.eFirstAt)
                                    {
                                        case LeaveStarting.StartDate:
                                            timeRecordingView.Value += " (" + Brabenia.TimeCard.Timerecording.Timerecording.RefillEntryDate + ")";
                                            break;
                                        case LeaveStarting.RecordingStart:
                                            timeRecordingView.Value += " (" + Brabenia.TimeCard.Timerecording.Timerecording.RefillStartRecordation + ")";
                                            break;
                                        case LeaveStarting.BeginningOfYear:
                                            timeRecordingView.Value += " (" + Brabenia.TimeCard.Timerecording.Timerecording.RefillBeginningOfYear + ")";
                                            break;
                                        case LeaveStarting.BeginningOfMonth:
                                            timeRecordingView.Value += " (" + Brabenia.TimeCard.Timerecording.Timerecording.RefillMonth + ")";
                                            break;
                                    }
                                }
                                else
                                {
                                    timeRecordingView.Value = "Ungültiger Wert für Urlaubszuweisung: Bitte prüfen Sie Einstellungen.";
                                    log.Debug("Error calculation leave: ltblSCHEDULE_LEAVE not found");
                                }
                            }
                            catch (Exception e)
                            {
                                timeRecordingView.Value = "Ungültiger Wert für Urlaubzuweisung: Bitte prüfen Sie Einstellungen.";
                                log.Debug("Error calculation leave: " + JsonConvert.SerializeObject(e));
                            }
                            break;
                        case ScheduleTask.FirstDayOfMonth:
                            try
                            {
                                timeRecordingView.Type = Brabenia.TimeCard.Timerecording.Timerecording.StartOfMonth;
                                // The stored day number is followed by ". " and the label, for
                                // example "15. " plus MonthyDay. A missing int row throws and
                                // falls back to the message.
                                timeRecordingView.Value = t.ltblSCHEDULE_INT.FirstOrDefault().Value.ToString() + ". " + Brabenia.TimeCard.Timerecording.Timerecording.MonthyDay;
                            }
                            catch (Exception e)
                            {
                                timeRecordingView.Value = "Ungültiger Wert für erster Tag des Monats: Bitte prüfen Sie Einstellungen.";
                                log.Debug("Error calculation FirstDayOfMonth: " + JsonConvert.SerializeObject(e));
                            }
                            break;
                        case ScheduleTask.HourlyRate:
                            try
                            {
                                // Only the label is set for hourly rates, so Value remains null in
                                // the output.
                                timeRecordingView.Type = Brabenia.TimeCard.Timerecording.Timerecording.ProjectHourlyRate;
                            }
                            catch (Exception e)
                            {
                                timeRecordingView.Value = "Ungültiger Wert für Stundenlohn: Bitte prüfen Sie Einstellungen.";
                                log.Debug("Error calculation HourlyRate: " + JsonConvert.SerializeObject(e));
                            }
                            break;
                        case ScheduleTask.NumberExportFormat:
                            try
                            {
                                timeRecordingView.Type = Brabenia.TimeCard.Timerecording.Timerecording.NumberExportFormat;
                                // NumberExportFormat and TerminalText both show the first stored
                                // string value unchanged.
                                timeRecordingView.Value = t.ltblSCHEDULE_STRING.FirstOrDefault().Value;
                            }
                            catch (Exception e)
                            {
                                timeRecordingView.Value = "Ungültiger Wert für NumberExportFormat: Bitte prüfen Sie Einstellungen.";
                                log.Debug("Error calculation NumberExportFormat: " + JsonConvert.SerializeObject(e));
                            }
                            break;
                        case ScheduleTask.TerminalText:
                            try
                            {
                                timeRecordingView.Type = Brabenia.TimeCard.Timerecording.Timerecording.TerminalText;
                                timeRecordingView.Value = t.ltblSCHEDULE_STRING.FirstOrDefault().Value;
                            }
                            catch (Exception e)
                            {
                                timeRecordingView.Value = "Ungültiger Wert für Terminaltext: Bitte prüfen Sie Einstellungen.";
                                log.Debug("Error calculation Terminaltext: " + JsonConvert.SerializeObject(e));
                            }
                            break;
                    }

                    // Only the TargetHours merge sets the view to null. Every other schedule row
                    // produces a line.
                    if (timeRecordingView != null)
                    {
                        result.Add(timeRecordingView);
                    }

                }
            }
            // Ordering by schedule id, rather than by date, lists entries in the order their rows
            // were created.
            List<TimeRecordingHistoryView> sortResult = result.OrderBy(t => t.Id).ToList();
            ContentResult jsonResult = Content(JsonConvert.SerializeObject(sortResult), "application/json");
            return jsonResult;
        }

    }
}
