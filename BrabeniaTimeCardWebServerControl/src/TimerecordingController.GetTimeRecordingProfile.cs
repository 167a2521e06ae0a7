/*
 * Builds a TimeRecordingView snapshot of one time-recording profile as it stands on a reference
 * date, which is today or the recording begin if that is later. The view starts out with "nothing
 * found" defaults. Each schedule kind is then looked up through DbHelper.GetLastCreatedSchedule:
 * leave, working profile, target hours, calculation templates, holiday profile and first day of
 * month. When a schedule and its detail row are found, they overwrite the matching fields and the
 * field's effective date. Target hours are read only when the working profile has target type 2.
 * Last, it flags open requests for the person and fills up to three supervisor slots from the
 * profile's supervisors.
 */
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class TimerecordingController : TcDbController
    {
        /// <summary>
        /// Reads only and writes nothing back. The profile's own collections supply the
        /// recognitions and supervisors, and db is used for the lookups by key and the open-request
        /// queries. refPerson is used only for the open-request check, not taken from the profile.
        /// </summary>
        public static TimeRecordingView GetTimeRecordingProfile(TIMECARDEntities db, tblTREC_PROFILE trecProfile, DateTime? recordingBegin, int refPerson)
        {
            // Any field left at these values tells the caller that nothing was found: ids of -1,
            // the date string 2000-01-01, HolidayProfile "-" and TargetHours -1. The four *Changed
            // flags stay false because nothing below sets them.
            TimeRecordingView timeRecordingView = new TimeRecordingView
            {
                Id = trecProfile.Id,
                WorkingProfileId = -1,
                WorkingProfileRecognitionId = -1,
                WorkingProfileRecognitionName = string.Empty,
                DateOfWorkingProfile = "2000-01-01",
                DateOfCalculationTemplate = "2000-01-01",
                CalculationTemplateCurrent = null,
                HolidayType = 2,
                NumberHolidays = 0f,
                HolidayFirstAt = 3,
                DateOfHoliday = "2000-01-01",
                FirstDayOfMonth = 0,
                DateFirstDayOfMonth = "2000-01-01",
                HolidayProfile = "-",
                DateOfHolidayProfile = "2000-01-01",
                TargetHours = -1f,
                HolidayProfileChanged = false,
                WorkingProfileChanged = false,
                NumberHolidaysChanged = false,
                FirstDayOfMonthChanged = false,
                HasOpenRequests = false,
                Supervisor1Used = false,
                Supervisor1Type = 0,
                Supervisor1Department = -1,
                Supervisor1Group = -1,
                Supervisor1Person = -1,
                Supervisor1Global = false,
                Supervisor2Used = false,
                Supervisor2Type = 0,
                Supervisor2Department = -1,
                Supervisor2Group = -1,
                Supervisor2Person = -1,
                Supervisor2Global = false,
                Supervisor3Used = false,
                Supervisor3Type = 0,
                Supervisor3Department = -1,
                Supervisor3Group = -1,
                Supervisor3Person = -1,
                Supervisor3Global = false
            };
            // Taking the later of today and the recording begin means a profile whose recording
            // starts in the future shows its starting setup. For example, if today is the 10th and
            // recording begins on the 20th, the 20th is used. If recording began in the past,
            // today is used.
            DateTime referenceDate = DateTime.Today;
            if (recordingBegin.HasValue && recordingBegin.Value > referenceDate)
            {
                // Date drops the time part, so the ValidFrom/ValidTo comparisons below are made
                // against midnight, like DateTime.Today.
                referenceDate = recordingBegin.Value.Date;
            }
            // Picks the first recognition row whose range covers the reference date; a missing
            // ValidTo counts as open-ended. No ordering is applied, so if ranges overlap, the row
            // returned depends on the collection's order.
            ltblTREC_PROFILE_WP_RECOGNITION recognition = (from t in trecProfile.ltblTREC_PROFILE_WP_RECOGNITION
                                                           where t.ValidFrom <= referenceDate && (!t.ValidTo.HasValue || t.ValidTo.Value >= referenceDate)
                                                           select t).FirstOrDefault();
            if (recognition != null)
            {
                timeRecordingView.WorkingProfileRecognitionId = recognition.refWorkingProfileRecognition;
                // The name is read straight from the Find result, so the referenced recognition
                // row must exist.
                timeRecordingView.WorkingProfileRecognitionName = db.tblWORKING_PROFILE_RECOGNITION.Find(recognition.refWorkingProfileRecognition).Name;
            }
            // The byte selects the schedule kind. Kind 2 is read here as the leave schedule, whose
            // first ltblSCHEDULE_LEAVE row holds type, amount and first-at.
            tblSCHEDULE leaveSchedule = DbHelper.GetLastCreatedSchedule(db, trecProfile.Id, referenceDate, (byte)2);
            if (leaveSchedule != null)
            {
                ltblSCHEDULE_LEAVE leave = leaveSchedule.ltblSCHEDULE_LEAVE.FirstOrDefault();
                if (leave != null)
                {
                    timeRecordingView.HolidayType = leave.eType;
                    timeRecordingView.NumberHolidays = (float)leave.Leave;
                    timeRecordingView.HolidayFirstAt = leave.eFirstAt;
                    // The reported date is the later of the schedule's ValidFrom and the recording
                    // begin. A schedule valid from the 1st with recording beginning on the 15th
                    // reports the 15th, never a day before recording started.
                    DateTime holidayDate = leaveSchedule.ValidFrom;
                    if (recordingBegin.HasValue && recordingBegin.Value > holidayDate)
                    {
                        holidayDate = recordingBegin.Value;
                    }
                    // Only the date is formatted, so a time part carried over from recordingBegin
                    // is dropped here.
                    timeRecordingView.DateOfHoliday = holidayDate.ToString("yyyy-MM-dd");
                }
            }
            // Set only by the working-profile block below. It decides whether the target-hours
            // schedule is queried at all.
            bool usesScheduledTargetHours = false;
            // Kind 1 carries the working profile. Its first linked tblWORKING_PROFILE supplies id,
            // name and target type.
            tblSCHEDULE workingProfileSchedule = DbHelper.GetLastCreatedSchedule(db, trecProfile.Id, referenceDate, (byte)1);
            if (workingProfileSchedule != null)
            {
                tblWORKING_PROFILE workingProfile = workingProfileSchedule.tblWORKING_PROFILE.FirstOrDefault();
                if (workingProfile != null)
                {
                    timeRecordingView.WorkingProfileId = workingProfile.Id;
                    timeRecordingView.WorkingProfileCurrent = workingProfile.Name;
                    DateTime workingProfileDate = workingProfileSchedule.ValidFrom;
                    if (recordingBegin.HasValue && recordingBegin.Value > workingProfileDate)
                    {
                        workingProfileDate = recordingBegin.Value;
                    }
                    timeRecordingView.DateOfWorkingProfile = workingProfileDate.ToString("yyyy-MM-dd");
                    // Target type 2 means the target hours come from a separate schedule of kind 5
                    // instead of the working profile itself.
                    if (workingProfile.eTargetType == 2)
                    {
                        usesScheduledTargetHours = true;
                    }
                }
            }
            if (usesScheduledTargetHours)
            {
                // Skipped for any other target type, in which case TargetHours keeps its -1
                // default.
                tblSCHEDULE targetHoursSchedule = DbHelper.GetLastCreatedSchedule(db, trecProfile.Id, referenceDate, (byte)5);
                if (targetHoursSchedule != null)
                {
                    ltblSCHEDULE_DECIMAL targetHours = targetHoursSchedule.ltblSCHEDULE_DECIMAL.FirstOrDefault();
                    if (targetHours != null)
                    {
                        // The stored value is narrowed to float, so very fine decimal fractions
                        // may not survive exactly.
                        timeRecordingView.TargetHours = (float)targetHours.Value;
                    }
                }
            }
            // The two lists run in parallel: index i of the names matches index i of the ids.
            List<string> calculationNames = new List<string>();
            List<int> calculationIds = new List<int>();
            tblSCHEDULE calculationSchedule = DbHelper.GetLastCreatedSchedule(db, trecProfile.Id, referenceDate, (byte)8);
            if (calculationSchedule != null)
            {
                tblSCHEDULE_MULTIPLE scheduleMultiple = calculationSchedule.tblSCHEDULE_MULTIPLE.FirstOrDefault();
                if (scheduleMultiple != null)
                {
                    foreach (ltblSCHEDULE_CALCULATION scheduleCalculation in scheduleMultiple.ltblSCHEDULE_CALCULATION)
                    {
                        // A referenced calculation that no longer exists is skipped in both lists
                        // at once, which keeps the two lists aligned.
                        tblCALCULATION calculation = db.tblCALCULATION.Find(scheduleCalculation.refCalculation);
                        if (calculation != null)
                        {
                            calculationNames.Add(calculation.Name);
                            calculationIds.Add(calculation.Id);
                        }
                    }
                    // The template date is set whenever a tblSCHEDULE_MULTIPLE row exists, even if
                    // none of its calculations were found.
                    DateTime calculationDate = calculationSchedule.ValidFrom;
                    if (recordingBegin.HasValue && recordingBegin.Value > calculationDate)
                    {
                        calculationDate = recordingBegin.Value;
                    }
                    timeRecordingView.DateOfCalculationTemplate = calculationDate.ToString("yyyy-MM-dd");
                }
            }
            // Both arrays are always assigned, possibly empty. This replaces the null in the
            // initializer, so callers get an empty array rather than null when no calculation
            // schedule exists.
            timeRecordingView.CalculationTemplateCurrent = calculationNames.ToArray();
            timeRecordingView.CalculationTemplateId = calculationIds.ToArray();
            // Kind 9 links a holiday profile. HolidayProfileId is not in the initializer, so
            // without a match it keeps the view's default for that property.
            tblSCHEDULE holidayProfileSchedule = DbHelper.GetLastCreatedSchedule(db, trecProfile.Id, referenceDate, (byte)9);
            if (holidayProfileSchedule != null)
            {
                tblHOLIDAY_PROFILE holidayProfile = holidayProfileSchedule.tblHOLIDAY_PROFILE.FirstOrDefault();
                if (holidayProfile != null)
                {
                    timeRecordingView.HolidayProfile = holidayProfile.Name;
                    DateTime holidayProfileDate = holidayProfileSchedule.ValidFrom;
                    if (recordingBegin.HasValue && recordingBegin.Value > holidayProfileDate)
                    {
                        holidayProfileDate = recordingBegin.Value;
                    }
                    timeRecordingView.DateOfHolidayProfile = holidayProfileDate.ToString("yyyy-MM-dd");
                    timeRecordingView.HolidayProfileId = holidayProfile.Id;
                }
            }
            // Kind 7 holds an integer setting, the first day of month. Without it FirstDayOfMonth
            // stays 0.
            tblSCHEDULE firstDayOfMonthSchedule = DbHelper.GetLastCreatedSchedule(db, trecProfile.Id, referenceDate, (byte)7);
            if (firstDayOfMonthSchedule != null)
            {
                ltblSCHEDULE_INT firstDayOfMonth = firstDayOfMonthSchedule.ltblSCHEDULE_INT.FirstOrDefault();
                if (firstDayOfMonth != null)
                {
                    timeRecordingView.FirstDayOfMonth = firstDayOfMonth.Value;
                    DateTime firstDayOfMonthDate = firstDayOfMonthSchedule.ValidFrom;
                    if (recordingBegin.HasValue && recordingBegin.Value > firstDayOfMonthDate)
                    {
                        firstDayOfMonthDate = recordingBegin.Value;
                    }
                    timeRecordingView.DateFirstDayOfMonth = firstDayOfMonthDate.ToString("yyyy-MM-dd");
                }
            }
            // True if the person has any unfinished correction request or any row in the
            // not-finished absence view. Because of ||, the second query runs only when the first
            // finds nothing.
            timeRecordingView.HasOpenRequests = db.tblCORRAPP.Where((tblCORRAPP t) => t.Finished == false && t.refPerson == refPerson).Any()
                || db.viewABSAPP_ALL_WITH_NOT_FINISHED.Where((viewABSAPP_ALL_WITH_NOT_FINISHED t) => t.refPerson == refPerson).Any();
            // ValidationQueueNo 0, 1 and 2 fill supervisor slots 1, 2 and 3; any other queue
            // number is ignored. If two supervisors share a queue number, the later one overwrites
            // Used, Type and Global. An id field set by the earlier one stays if the later one is
            // of a different type.
            foreach (tblSUPERVISOR supervisor in trecProfile.tblSUPERVISOR)
            {
                // Within each slot, eType 1 maps to Type 0 (department), 2 to Type 1 (group) and 3
                // to Type 2 (person). Any other eType marks the slot as used but leaves Type at 0
                // with no id set.
                switch (supervisor.ValidationQueueNo)
                {
                    case 0:
                        timeRecordingView.Supervisor1Used = true;
                        if (supervisor.eType == 1)
                        {
                            timeRecordingView.Supervisor1Type = 0;
                            // Departments and groups both come from refGroup; only the target
                            // field differs. Calling .Value throws InvalidOperationException if
                            // refGroup is null for types 1 and 2, or refPerson for type 3.
                            timeRecordingView.Supervisor1Department = supervisor.refGroup.Value;
                        }
                        if (supervisor.eType == 2)
                        {
                            timeRecordingView.Supervisor1Type = 1;
                            timeRecordingView.Supervisor1Group = supervisor.refGroup.Value;
                        }
                        if (supervisor.eType == 3)
                        {
                            timeRecordingView.Supervisor1Type = 2;
                            timeRecordingView.Supervisor1Person = supervisor.refPerson.Value;
                        }
                        // GlobalValidation is copied whatever the eType.
                        timeRecordingView.Supervisor1Global = supervisor.GlobalValidation;
                        break;
                    // Same mapping as slot 1, written to the second supervisor slot.
                    case 1:
                        timeRecordingView.Supervisor2Used = true;
                        if (supervisor.eType == 1)
                        {
                            timeRecordingView.Supervisor2Type = 0;
                            timeRecordingView.Supervisor2Department = supervisor.refGroup.Value;
                        }
                        if (supervisor.eType == 2)
                        {
                            timeRecordingView.Supervisor2Type = 1;
                            timeRecordingView.Supervisor2Group = supervisor.refGroup.Value;
                        }
                        if (supervisor.eType == 3)
                        {
                            timeRecordingView.Supervisor2Type = 2;
                            timeRecordingView.Supervisor2Person = supervisor.refPerson.Value;
                        }
                        timeRecordingView.Supervisor2Global = supervisor.GlobalValidation;
                        break;
                    // Same mapping as slot 1, written to the third supervisor slot.
                    case 2:
                        timeRecordingView.Supervisor3Used = true;
                        if (supervisor.eType == 1)
                        {
                            timeRecordingView.Supervisor3Type = 0;
                            timeRecordingView.Supervisor3Department = supervisor.refGroup.Value;
                        }
                        if (supervisor.eType == 2)
                        {
                            timeRecordingView.Supervisor3Type = 1;
                            timeRecordingView.Supervisor3Group = supervisor.refGroup.Value;
                        }
                        if (supervisor.eType == 3)
                        {
                            timeRecordingView.Supervisor3Type = 2;
                            timeRecordingView.Supervisor3Person = supervisor.refPerson.Value;
                        }
                        timeRecordingView.Supervisor3Global = supervisor.GlobalValidation;
                        break;
                }
            }
            // Returns a new view object built entirely by this call.
            return timeRecordingView;
        }
    }
}
