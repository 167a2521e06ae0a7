/*
 * Records changes to an employee's time-recording profile as dated schedule rows, taking the
 * values from a posted TimeRecordingView. Each setting (working profile, recognition, calculation
 * template, first day of month, holidays, holiday profile) follows the same pattern: it is written
 * only when its change flag is set or when no schedule of that task exists yet. Each change date
 * is parsed, checked against a window of five years around today, and attached as ValidFrom. The
 * holiday section depends on leave-calculation flags gathered earlier, so the order of the
 * sections matters. Supervisors are replaced as a whole; nothing is saved here, so the caller must
 * persist the context.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Transactions;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Data;
using Brabenia.TimeCard.WebServer.Data.Models;
using System.Web.Mvc.Html;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    using Resources = Brabenia.TimeCard.Timerecording;

    public partial class TimerecordingController : TcDbController
    {
        /// <summary>
        /// Adds new rows to the context and to the profile's navigation collections, and throws an
        /// Exception with a localized message on the first invalid input. It calls no SaveChanges,
        /// so the rows exist only in the context until the caller saves.
        /// </summary>
        public static void SetTimeRecordingProfile(TIMECARDEntities db, tblTREC_PROFILE trecProfile, TimeRecordingView timeRecording)
        {
            // Any existing working-profile schedule for this profile is enough; the query only
            // asks whether one exists and takes no date into account.
            tblSCHEDULE employeeProfileSchedule = db.tblSCHEDULE.Where(s => s.eScheduleTask == ScheduleTask.WorkingProfile && s.refTRecProfile == trecProfile.Id).FirstOrDefault();
            // A new schedule is written when the user changed the value or when the profile has
            // none yet, so a first save always creates one.
            if (timeRecording.WorkingProfileChanged || employeeProfileSchedule == null)
            {
                bool addTarget = false;
                // The date string is parsed with the invariant culture; a string that can't be
                // parsed throws FormatException before anything is added.
                DateTime dateOfProfileChange = DateTime.Parse(timeRecording.DateOfWorkingProfile, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);

                // Accepts dates within five years of today in either direction, so a change dated
                // six years back or six years ahead is rejected.
                if (dateOfProfileChange.AddYears(5) < DateTime.Today || dateOfProfileChange.AddYears(-5) > DateTime.Today)
                    throw new Exception(Resources.Timerecording.InvalidWorkingProfileChangeDate);

                tblSCHEDULE workingProfileSchedule = new tblSCHEDULE()
                {
                    Created = DateTime.Now,
                    ValidFrom = dateOfProfileChange,
                    eScheduleTask = ScheduleTask.WorkingProfile
                };
                // Adding to the profile's collection is what links the schedule to the profile; no
                // refTRecProfile is set by hand.
                trecProfile.tblSCHEDULE.Add(workingProfileSchedule);
                // Find looks up by primary key; an unknown id yields null and leads to the
                // exception below, after the schedule has already been attached.
                tblWORKING_PROFILE currentWorkingProfile = db.tblWORKING_PROFILE.Find(timeRecording.WorkingProfileId);
                if (currentWorkingProfile != null)
                {
                    workingProfileSchedule.tblWORKING_PROFILE.Add(currentWorkingProfile);
                    // Monthly targets only make sense per whole month, so the start is moved to
                    // the first day; a change on the 17th becomes valid from the 1st of that
                    // month.
                    if (currentWorkingProfile.eTargetType == TargetType.Monthly)
                    {
                        addTarget = true;
                        workingProfileSchedule.ValidFrom = new DateTime(workingProfileSchedule.ValidFrom.Year, workingProfileSchedule.ValidFrom.Month, 1);
                    }
                }
                else
                    throw new Exception(Resources.Timerecording.ErrorInvalidWTProfile);

                // The target-hours schedule is only created for monthly profiles and shares the
                // adjusted ValidFrom, so both schedules start on the same day.
                if (addTarget)
                {
                    tblSCHEDULE targetHoursSchedule = new tblSCHEDULE()
                    {
                        Created = DateTime.Now,
                        ValidFrom = workingProfileSchedule.ValidFrom,
                        eScheduleTask = ScheduleTask.TargetHours
                    };
                    trecProfile.tblSCHEDULE.Add(targetHoursSchedule);
                    // The target value is stored as a decimal on a child row of the schedule
                    // rather than on the schedule itself.
                    targetHoursSchedule.ltblSCHEDULE_DECIMAL.Add(new ltblSCHEDULE_DECIMAL
                    {
                        Value = (decimal)timeRecording.NewTargetHours
                    });
                }
            }


            // Recognition links are versioned through ValidFrom and ValidTo ranges on link rows,
            // not through schedules.
            if (timeRecording.WorkingProfileRecognitionChanged)
            {
                // An id that matches no recognition leaves newRecognition null; the current link
                // is then only closed and no new one is opened.
                tblWORKING_PROFILE_RECOGNITION newRecognition = db.tblWORKING_PROFILE_RECOGNITION.Where(t => t.Id == timeRecording.WorkingProfileRecognitionId).FirstOrDefault();
                if(newRecognition != null)
                {
                    // Uses the working-profile schedule that DbHelper.GetLastCreatedSchedule
                    // returns for today; if its first working profile has nonzero BeginAddHours,
                    // the recognition change is refused.
                    tblSCHEDULE lastSchedule = DbHelper.GetLastCreatedSchedule(db, trecProfile.Id, DateTime.Today, ScheduleTask.WorkingProfile);
                    if(lastSchedule != null)
                    {
                        tblWORKING_PROFILE lastWorkingProfile = lastSchedule.tblWORKING_PROFILE.FirstOrDefault();
                        if(lastWorkingProfile != null && lastWorkingProfile.BeginAddHours != 0)
                        {
                            throw new Exception(Resources.Timerecording.ErrorProfileRecoPostponed);
                        }
                    }
                }
                // This date comes in as a DateTime already, so it is only range-checked here, not
                // parsed.
                DateTime dateChange = timeRecording.WorkingProfileRecognitionChangeDate;
                if (dateChange.AddYears(5) < DateTime.Today || dateChange.AddYears(-5) > DateTime.Today)
                    throw new Exception(Resources.Timerecording.InvalidRecoProfileChangeDate);
                // Finds the link whose range covers the change date; a null ValidTo counts as
                // open-ended.
                ltblTREC_PROFILE_WP_RECOGNITION current = trecProfile.ltblTREC_PROFILE_WP_RECOGNITION.Where(t => t.ValidFrom <= dateChange && (t.ValidTo == null || t.ValidTo.Value >= dateChange)).FirstOrDefault();
                if(current != null)
                {
                    // Clearing newRecognition here keeps the insert below from creating a
                    // duplicate link for the same recognition.
                    if (current.refWorkingProfileRecognition == timeRecording.WorkingProfileRecognitionId) // no change
                        newRecognition = null;
                    else if (newRecognition == null)
                        current.ValidTo = timeRecording.WorkingProfileRecognitionChangeDate;
                    else
                        current.ValidTo = timeRecording.WorkingProfileRecognitionChangeDate.AddDays(-1);
                }
                if (newRecognition != null)
                {
                    // The new link starts on the change date and stays open-ended until a later
                    // change closes it.
                    ltblTREC_PROFILE_WP_RECOGNITION newTrecProfileRecognition = new ltblTREC_PROFILE_WP_RECOGNITION
                    {
                        refTRecProfile = trecProfile.Id,
                        refWorkingProfileRecognition = newRecognition.Id,
                        ValidFrom = timeRecording.WorkingProfileRecognitionChangeDate,
                        ValidTo = null
                    };
                    db.ltblTREC_PROFILE_WP_RECOGNITION.Add(newTrecProfileRecognition);
                }
            }

            // These three flags are filled by whichever calculation branch runs below and are read
            // by the holiday section further down.
            bool isDayCalculationExist = false;
            bool isHoursCalculationExist = false;
            bool isHolidayCalculationExist = false; // if holiday Calculation exist
            // As with the working profile, any existing calculation-template schedule counts,
            // whatever its date.
            tblSCHEDULE employeeLeaveSchedule = db.tblSCHEDULE.Where(s => s.eScheduleTask == ScheduleTask.CalculationTemplate && s.refTRecProfile == trecProfile.Id).FirstOrDefault();
            if (timeRecording.CalculationTemplateChanged || employeeLeaveSchedule == null)
            {
                // These two local flags mirror the outer ones but are used only by the checks
                // inside this branch.
                bool holidayCalculationExist = false;
                bool holidayCalculationHoursExist = false;
                DateTime dateOfCalculationTemplateChange = DateTime.Parse(timeRecording.DateOfCalculationTemplate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);

                if (dateOfCalculationTemplateChange.AddYears(5) < DateTime.Today || dateOfCalculationTemplateChange.AddYears(-5) > DateTime.Today)
                    throw new Exception(Resources.Timerecording.InvalidCalculationTemplateChangeDate);


                tblSCHEDULE calculationSchedule = new tblSCHEDULE
                {
                    Created = DateTime.Now,
                    ValidFrom = dateOfCalculationTemplateChange,
                    eScheduleTask = ScheduleTask.CalculationTemplate
                };
                // Attached to the profile before the calculation rows are added, so the schedule
                // and its child rows form one graph.
                trecProfile.tblSCHEDULE.Add(calculationSchedule);

                // A single container row holds all chosen calculations; it is created even when
                // the id list is null, which leaves it empty.
                tblSCHEDULE_MULTIPLE calculationIdList = new tblSCHEDULE_MULTIPLE();
                calculationSchedule.tblSCHEDULE_MULTIPLE.Add(calculationIdList);
                // Ids that match no calculation are skipped without error, so only existing
                // calculations are linked.
                if (timeRecording.CalculationTemplateId != null)
                    foreach (var id in timeRecording.CalculationTemplateId)
                    {
                        tblCALCULATION currentCalculation = db.tblCALCULATION.Where(t => t.Id == id).FirstOrDefault();
                        if (currentCalculation != null)
                        {
                            calculationIdList.ltblSCHEDULE_CALCULATION.Add(new ltblSCHEDULE_CALCULATION
                            {
                                refCalculation = id,
                                Show = true
                            });
                            // Only the first external-absence link of a calculation is checked;
                            // the calculation counts as a holiday account when that absence is of
                            // type Leave, the same test IsHolidayAccount makes.
                            ltblCALC_EXT_ABSENCE ltblCalc_Ext_Absence = currentCalculation.ltblCALC_EXT_ABSENCE.FirstOrDefault();
                            if (ltblCalc_Ext_Absence != null && ltblCalc_Ext_Absence.tblABSENCE.eType == AbsenceType.Leave)
                            {
                                isHolidayCalculationExist = true;
                                // A leave calculation with output in hours sets the hours flags,
                                // one in days sets the day flags; a template can set both if it
                                // holds both kinds.
                                if (ltblCalc_Ext_Absence.eOutputFormat == AbsenceOutputTime.Hours)
                                {
                                    holidayCalculationHoursExist = true;
                                    isHoursCalculationExist = true;
                                }
                                if (ltblCalc_Ext_Absence.eOutputFormat == AbsenceOutputTime.Days)
                                {
                                    holidayCalculationExist = true;
                                    isDayCalculationExist = true;
                                }
                            }
                        }
                    }

                // These checks run only when the number of holidays was also changed; they compare
                // the chosen holiday unit with the leave calculations of the new template.
                if (timeRecording.NumberHolidaysChanged == true)
                {
                    // Days are refused when the template's leave calculations output hours only;
                    // with no leave calculation at all, any unit passes.
                    if (timeRecording.HolidayType == (short)LeaveType.Days && holidayCalculationExist == false && holidayCalculationHoursExist == true && isHolidayCalculationExist == true)
                        throw new Exception(Resources.Timerecording.HolidayDaysExpected);
                    if (timeRecording.HolidayType == (short)LeaveType.Hours && holidayCalculationHoursExist == false && holidayCalculationExist == true && isHolidayCalculationExist == true)
                        throw new Exception(Resources.Timerecording.HolidayHoursExpected);
                    // HolidayFirstAt must lie between 1 and 4 inclusive; 0 or 5 is rejected.
                    if(timeRecording.HolidayFirstAt < 1 || timeRecording.HolidayFirstAt > 4)
                        throw new Exception(Resources.Timerecording.ErrorVacationTypeInvalid);
                }
            }
            else // Calculation is not changed, check db
            {
                // Without a template change, the flags come from every calculation the profile
                // already has through the view, with no filter on date.
                IEnumerable<viewSCHEDULE_CALCULATION> currentCalculations = db.viewSCHEDULE_CALCULATION.
                    Where(t => t.refTRecProfile == trecProfile.Id);
                foreach (viewSCHEDULE_CALCULATION scheduleCaluclation in currentCalculations)
                {
                    // The same Leave test as in the other branch, here applied to calculations
                    // already stored for the profile.
                    tblCALCULATION currentCalculation = db.tblCALCULATION.Where(t => t.Id == scheduleCaluclation.refCalculation).FirstOrDefault();
                    if (currentCalculation != null)
                    {
                        ltblCALC_EXT_ABSENCE ltblCalc_Ext_Absence = currentCalculation.ltblCALC_EXT_ABSENCE.FirstOrDefault();
                        if (ltblCalc_Ext_Absence != null && ltblCalc_Ext_Absence.tblABSENCE.eType == AbsenceType.Leave)
                        {
                            isHolidayCalculationExist = true;
                            if (ltblCalc_Ext_Absence.eOutputFormat == AbsenceOutputTime.Days)
                                isDayCalculationExist = true;
                            if (ltblCalc_Ext_Absence.eOutputFormat == AbsenceOutputTime.Hours)
                                isHoursCalculationExist = true;
                        }
                    }
                }
            }
            // The first-day-of-month setting uses the same create-when-changed-or-missing rule as
            // the sections above.
            tblSCHEDULE firstDayOfMonthSchedule = db.tblSCHEDULE.Where(s => s.eScheduleTask == ScheduleTask.FirstDayOfMonth && s.refTRecProfile == trecProfile.Id).FirstOrDefault();
            if (timeRecording.FirstDayOfMonthChanged || firstDayOfMonthSchedule == null)
            {
                DateTime dateOfFirstDayOfMonthChange = DateTime.Parse(timeRecording.DateFirstDayOfMonth, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);

                if (dateOfFirstDayOfMonthChange.AddYears(5) < DateTime.Today || dateOfFirstDayOfMonthChange.AddYears(-5) > DateTime.Today)
                    throw new Exception(Resources.Timerecording.InvalidFirstDayOfMonthChange);

                // ValidFrom is moved to the first of the month, so a change dated the 20th takes
                // effect from the 1st of that month.
                tblSCHEDULE firstDayOfMonth = new tblSCHEDULE()
                {
                    Created = DateTime.Now,
                    ValidFrom = new DateTime(dateOfFirstDayOfMonthChange.Year, dateOfFirstDayOfMonthChange.Month, 1),
                    eScheduleTask = ScheduleTask.FirstDayOfMonth
                };
                trecProfile.tblSCHEDULE.Add(firstDayOfMonth);
                // The chosen day is stored as an integer child row of the schedule.
                firstDayOfMonth.ltblSCHEDULE_INT.Add(new ltblSCHEDULE_INT
                {
                    Value = timeRecording.FirstDayOfMonth
                });
            }

            // Runs after the calculation section on purpose, since its checks need the flags
            // collected there.
            tblSCHEDULE numberOfHolidaysSchedule = db.tblSCHEDULE.Where(s => s.eScheduleTask == ScheduleTask.Holidays && s.refTRecProfile == trecProfile.Id).FirstOrDefault();
            if (timeRecording.NumberHolidaysChanged || numberOfHolidaysSchedule == null)
            {
                // A holiday type of 0 is treated as hours; the default is written back into
                // timeRecording, so the caller sees it too.
                if (timeRecording.HolidayType == 0)
                    timeRecording.HolidayType = (short)LeaveType.Hours;
                // own validation of holiday calculation
                if (timeRecording.HolidayType == (short)LeaveType.Days && isDayCalculationExist == false && isHolidayCalculationExist == true)
                    throw new Exception(Resources.Timerecording.HolidayDaysExpected);
                // Hours are refused when leave calculations exist but none outputs hours; as with
                // days, no leave calculation means no restriction.
                if (timeRecording.HolidayType == (short)LeaveType.Hours && isHoursCalculationExist == false && isHolidayCalculationExist == true)
                    throw new Exception(Resources.Timerecording.HolidayHoursExpected);

                // The holiday date is parsed only after the unit checks, so an invalid unit is
                // reported before an invalid date.
                DateTime dateOfNumberOfHolidaysChange = DateTime.Parse(timeRecording.DateOfHoliday, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);

                if (dateOfNumberOfHolidaysChange.AddYears(5) < DateTime.Today || dateOfNumberOfHolidaysChange.AddYears(-5) > DateTime.Today)
                    throw new Exception(Resources.Timerecording.InvalidNumberOfHolidaysChange);

                tblSCHEDULE numberOfHolidays = new tblSCHEDULE()
                {
                    Created = DateTime.Now,
                    ValidFrom = dateOfNumberOfHolidaysChange,
                    eScheduleTask = ScheduleTask.Holidays
                };
                trecProfile.tblSCHEDULE.Add(numberOfHolidays);
                // The number of holidays is stored as a double together with the unit and the
                // HolidayFirstAt value.
                numberOfHolidays.ltblSCHEDULE_LEAVE.Add(new ltblSCHEDULE_LEAVE
                {
                    Leave = (double)timeRecording.NumberHolidays,
                    eType = timeRecording.HolidayType,
                    eFirstAt = timeRecording.HolidayFirstAt
                });
            }

            // The holiday profile follows the working-profile pattern, without the monthly
            // adjustment or target rows.
            tblSCHEDULE holidayProfileSchedule = db.tblSCHEDULE.Where(s => s.eScheduleTask == ScheduleTask.HolidayProfile && s.refTRecProfile == trecProfile.Id).FirstOrDefault();
            if (timeRecording.HolidayProfileChanged || holidayProfileSchedule == null)
            {
                DateTime dateOfHolidayProfileChange = DateTime.Parse(timeRecording.DateOfHolidayProfile, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);

                if (dateOfHolidayProfileChange.AddYears(5) < DateTime.Today || dateOfHolidayProfileChange.AddYears(-5) > DateTime.Today)
                    throw new Exception(Resources.Timerecording.InvalidHolidayProfileChangeDate);

                tblSCHEDULE holidayProfile = new tblSCHEDULE()
                {
                    Created = DateTime.Now,
                    ValidFrom = dateOfHolidayProfileChange,
                    eScheduleTask = ScheduleTask.HolidayProfile
                };
                trecProfile.tblSCHEDULE.Add(holidayProfile);
                // An unknown holiday profile id throws, leaving the new schedule attached to the
                // profile in the context.
                tblHOLIDAY_PROFILE currentHolidayProfile = db.tblHOLIDAY_PROFILE.Find(timeRecording.HolidayProfileId);
                if (currentHolidayProfile != null)
                    holidayProfile.tblHOLIDAY_PROFILE.Add(currentHolidayProfile);
                else
                    throw new Exception(Resources.Timerecording.ErrorInvalidHolidayProfile);
            }


            // Supervisors are NOT versioned, just delete all and create new to make it easier
            foreach (tblSUPERVISOR supervisor in trecProfile.tblSUPERVISOR.ToList())
            {
                // The loop runs over a copy made by ToList, so marking entities deleted cannot
                // disturb the collection being enumerated.
                db.Entry(supervisor).State = EntityState.Deleted;
            }

            // Only used supervisor slots take a queue number, in order; if slot 1 is unused and
            // slot 2 is used, slot 2 gets 0.
            short queueNo = 0;
            if(timeRecording.Supervisor1Used)
            {
                // Both references start as null; the type chosen below fills exactly one of them.
                tblSUPERVISOR supervisor = new tblSUPERVISOR
                {
                    refGroup = null,
                    refPerson = null,
                    ValidationQueueNo = queueNo,
                    GlobalValidation = timeRecording.Supervisor1Global
                };
                // Type 0 needs a group flagged as a department and is stored with eType 1.
                if (timeRecording.Supervisor1Type == 0)
                {
                    if (!db.tblGROUP.Where(t => t.Id == timeRecording.Supervisor1Department && t.Department == true).Any())
                        throw new Exception(Resources.Timerecording.Supervisor1 + ": " + Resources.Timerecording.SupervisorDepartmentExpected);
                    supervisor.eType = 1;
                    supervisor.refGroup = timeRecording.Supervisor1Department;
                }
                // Type 1 needs a group that is not a department and is stored with eType 2.
                if (timeRecording.Supervisor1Type == 1)
                {
                    if (!db.tblGROUP.Where(t => t.Id == timeRecording.Supervisor1Group && t.Department == false).Any())
                        throw new Exception(Resources.Timerecording.Supervisor1 + ": " + Resources.Timerecording.SupervisorGroupExpected);
                    supervisor.eType = 2;
                    supervisor.refGroup = timeRecording.Supervisor1Group;
                }
                // Type 2 needs an existing person and is stored with eType 3, referencing the
                // person instead of a group.
                if (timeRecording.Supervisor1Type == 2)
                {
                    if (!db.tblPERSON.Where(t => t.Id == timeRecording.Supervisor1Person).Any())
                        throw new Exception(Resources.Timerecording.Supervisor1 + ": " + Resources.Timerecording.SupervisorPersonExpected);
                    supervisor.eType = 3;
                    supervisor.refPerson = timeRecording.Supervisor1Person;
                }
                // Adding to the profile's collection links the supervisor; the deleted rows above
                // are replaced once the caller saves.
                trecProfile.tblSUPERVISOR.Add(supervisor);
                queueNo++;
            }
            // The second slot repeats the first slot's rules, with its own fields and error
            // prefix.
            if (timeRecording.Supervisor2Used)
            {
                tblSUPERVISOR supervisor = new tblSUPERVISOR
                {
                    refGroup = null,
                    refPerson = null,
                    ValidationQueueNo = queueNo,
                    GlobalValidation = timeRecording.Supervisor2Global
                };
                if (timeRecording.Supervisor2Type == 0)
                {
                    if (!db.tblGROUP.Where(t => t.Id == timeRecording.Supervisor2Department && t.Department == true).Any())
                        throw new Exception(Resources.Timerecording.Supervisor2 + ": " + Resources.Timerecording.SupervisorDepartmentExpected);
                    supervisor.eType = 1;
                    supervisor.refGroup = timeRecording.Supervisor2Department;
                }
                if (timeRecording.Supervisor2Type == 1)
                {
                    if (!db.tblGROUP.Where(t => t.Id == timeRecording.Supervisor2Group && t.Department == false).Any())
                        throw new Exception(Resources.Timerecording.Supervisor2 + ": " + Resources.Timerecording.SupervisorGroupExpected);
                    supervisor.eType = 2;
                    supervisor.refGroup = timeRecording.Supervisor2Group;
                }
                if (timeRecording.Supervisor2Type == 2)
                {
                    if (!db.tblPERSON.Where(t => t.Id == timeRecording.Supervisor2Person).Any())
                        throw new Exception(Resources.Timerecording.Supervisor2 + ": " + Resources.Timerecording.SupervisorPersonExpected);
                    supervisor.eType = 3;
                    supervisor.refPerson = timeRecording.Supervisor2Person;
                }
                trecProfile.tblSUPERVISOR.Add(supervisor);
                queueNo++;
            }
            // The third slot repeats the same rules; its queue number depends on how many earlier
            // slots were used.
            if (timeRecording.Supervisor3Used)
            {
                tblSUPERVISOR supervisor = new tblSUPERVISOR
                {
                    refGroup = null,
                    refPerson = null,
                    ValidationQueueNo = queueNo,
                    GlobalValidation = timeRecording.Supervisor3Global
                };
                if (timeRecording.Supervisor3Type == 0)
                {
                    if (!db.tblGROUP.Where(t => t.Id == timeRecording.Supervisor3Department && t.Department == true).Any())
                        throw new Exception(Resources.Timerecording.Supervisor3 + ": " + Resources.Timerecording.SupervisorDepartmentExpected);
                    supervisor.eType = 1;
                    supervisor.refGroup = timeRecording.Supervisor3Department;
                }
                if (timeRecording.Supervisor3Type == 1)
                {
                    if (!db.tblGROUP.Where(t => t.Id == timeRecording.Supervisor3Group && t.Department == false).Any())
                        throw new Exception(Resources.Timerecording.Supervisor3 + ": " + Resources.Timerecording.SupervisorGroupExpected);
                    supervisor.eType = 2;
                    supervisor.refGroup = timeRecording.Supervisor3Group;
                }
                if (timeRecording.Supervisor3Type == 2)
                {
                    if (!db.tblPERSON.Where(t => t.Id == timeRecording.Supervisor3Person).Any())
                        throw new Exception(Resources.Timerecording.Supervisor3 + ": " + Resources.Timerecording.SupervisorPersonExpected);
                    supervisor.eType = 3;
                    supervisor.refPerson = timeRecording.Supervisor3Person;
                }
                trecProfile.tblSUPERVISOR.Add(supervisor);
                queueNo++;
            }
        }

        /// <summary>
        /// Formats a number of seconds as hours:minutes, or hours:minutes:seconds when showSeconds
        /// is true; null gives an empty string.
        /// </summary>
        private static String SecondsToString(float? seconds, bool showSeconds)
        {
            if (seconds == null)
                return String.Empty;

            String sign = String.Empty;
            // The sign is split off first so the division works on a positive value; -90 seconds
            // without seconds shown becomes "-0:01".
            if (seconds < 0)
            {
                seconds = -seconds;
                sign = "-";
            }
            // The cast to int drops fractions before the integer division; 3725 seconds gives 62
            // minutes, then 1 hour and 2 minutes.
            int minutes = (int)seconds / 60;
            int hours = minutes / 60;
            minutes -= 60 * hours;
            // The remaining seconds are taken from the original value, so 3725 gives 3725 - 3600 -
            // 120 = 5 and the text "1:02:05"; hours are not padded and may exceed 24.
            if (showSeconds == true)
                return sign + String.Format("{0}:{1:00}:{2:00}", hours, minutes, seconds - 3600 * hours - 60 * minutes);
            else
                return sign + String.Format("{0}:{1:00}", hours, minutes);
        }

        /// <summary>
        /// Treats a calculation as a holiday account when its first external-absence link exists
        /// and points to an absence of type Leave; a calculation with no such link is not one.
        /// </summary>
        private bool IsHolidayAccount(tblCALCULATION calculation)
        {
            var extAbsence = calculation.ltblCALC_EXT_ABSENCE.FirstOrDefault();
            return extAbsence != null && extAbsence.tblABSENCE.eType == AbsenceType.Leave;
        }
    }
}
