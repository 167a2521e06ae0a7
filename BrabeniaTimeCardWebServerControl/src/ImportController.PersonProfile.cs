/*
 * Turns imported person settings into time-recording schedules on the person's tRec profile. Each
 * setting (holiday profile, working profile, monthly target hours, first day of month, leave,
 * calculation accounts, profile recognition) is kept as dated entries rather than overwritten. For
 * most settings UpdatePersonProfile follows one pattern: when no entry exists it creates one valid
 * from a fixed initial date. When one exists, the matching flag in activeColumns is true and the
 * value differs, it appends a new entry valid from changeDate and leaves the older one as history.
 * Parse splits the comma-separated calculation list, GetExcelColumn reduces a cell reference to
 * its column letters, and SetMessageProfile gives a group a per-category message profile. All
 * changes are only added to timecardDB collections; none of these methods saves them.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using NLog;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using System.Web.Mvc;
using static Brabenia.TimeCard.Constants.WorkingProfileConstants;
using A = DocumentFormat.OpenXml.Drawing;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using Row = DocumentFormat.OpenXml.Spreadsheet.Row;
using Task = System.Threading.Tasks.Task;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class ImportController : TcDbController
    {
        /// <summary>
        /// Adds a message profile for the category only when the group has none for it yet, so an
        /// existing assignment is never replaced; refPerson stays null because the entry is
        /// attached through the group's collection.
        /// </summary>
        private void SetMessageProfile(tblGROUP group, int category, int messageProfile)
        {
            if (group.ltblPERSON_MESSAGEPROFILE.Where(t => t.Category == category).Any() == false)
            {
                var _messageProfile = new ltblPERSON_MESSAGEPROFILE()
                {
                    refPerson = null,
                    refMessageProfile = messageProfile,
                    Category = category,
                };
                group.ltblPERSON_MESSAGEPROFILE.Add(_messageProfile);
            }
        }

        /// <summary>
        /// Brings the person's tRec profile in line with imported values as of changeDate.
        /// activeColumns maps column names such as HolidayProfile, WorkingtimeProfile or
        /// CalculationTemplates to whether that imported value may change existing entries; a
        /// missing key reads as false. Throws when a profile recognition meets a working profile
        /// with non-zero BeginAddHours.
        /// </summary>
        private void UpdatePersonProfile(tblPERSON person, bool isNew, DateTime changeDate, float numberOfHolidays, int leaveType, int firstAt, string trProfile, float? monthlyTargetHours, string calculationTemplates, string holidayProfile, int firstDayOfMonth, string profileRecognition, Dictionary<string, bool> activeColumns)
        {
            int defaultHolidayProfile;
            tblHOLIDAY_PROFILE _holidayProfile;
            tblWORKING_PROFILE _workingProfile = null;
            bool _holidayProfileSecondColumnActive;
            bool _workingProfileSecondColumnActive;
            var _trecProfile = DbHelper.GetTRecProfile(timecardDB, person, changeDate);

            if (_trecProfile == null) // tRecProfile wird immer angelegt, popult den Status
            {
                // A new profile starts at changeDate, or at the first employee row's
                // RecordingBegin when that is earlier, so its validity reaches back to the start
                // of recording.
                var validFrom = changeDate;
                var _employee = person.tblEMPLOYEE.FirstOrDefault();
                if (_employee != null)
                {
                    if (_employee.RecordingBegin < validFrom)
                    {
                        validFrom = _employee.RecordingBegin;
                    }
                }

                _trecProfile = new tblTREC_PROFILE()
                {
                    refGroup = null,
                    ValidFrom = validFrom,
                };
                person.tblTREC_PROFILE.Add(_trecProfile);
            }

            // Takes the last holiday-profile schedule in the navigation collection's enumeration
            // order, not the one with the latest ValidFrom.
            var _last = _trecProfile.tblSCHEDULE
                .Where(t => t.eScheduleTask == (int)TRecProfileEntry.Holidayprofile)
                .LastOrDefault();
            // With the flag false, the imported holiday profile name is ignored both on creation
            // and on change.
            activeColumns.TryGetValue("HolidayProfile", out _holidayProfileSecondColumnActive);
            if (_last == null)
            {
                // Dated at the fixed initial date rather than changeDate, so it also applies to
                // every earlier day.
                _last = new tblSCHEDULE()
                {
                    Created = DateTime.Now,
                    ValidFrom = new DateTime(2021, 1, 1),
                    eScheduleTask = (int)TRecProfileEntry.Holidayprofile,
                };
                _trecProfile.tblSCHEDULE.Add(_last);

                _holidayProfile = timecardDB.tblHOLIDAY_PROFILE.Where(t => t.Name == holidayProfile).FirstOrDefault();
                // The named profile is used only when it exists and the column is active;
                // otherwise the DbHelper default is looked up by Id, and if that matches nothing
                // the schedule is left without a holiday profile.
                if (_holidayProfile != null && _holidayProfileSecondColumnActive)
                {
                    _last.tblHOLIDAY_PROFILE.Add(_holidayProfile);
                }
                else
                {
                    defaultHolidayProfile = DbHelper.GetDefaultHolidayProfile(timecardDB);
                    _holidayProfile = timecardDB.tblHOLIDAY_PROFILE.Where(t => t.Id == defaultHolidayProfile).FirstOrDefault();
                    if (_holidayProfile != null)
                    {
                        _last.tblHOLIDAY_PROFILE.Add(_holidayProfile);
                    }
                }
            }
            else if (_holidayProfileSecondColumnActive)
            {
                // Only the first linked profile is compared; when the current schedule has none,
                // or the name already matches, nothing is added.
                _holidayProfile = _last.tblHOLIDAY_PROFILE.FirstOrDefault();
                if (_holidayProfile != null && _holidayProfile.Name != holidayProfile)
                {
                    // Example: current profile named A, imported name not found in
                    // tblHOLIDAY_PROFILE, so a new schedule from changeDate is still appended and
                    // points at the default profile.
                    _last = new tblSCHEDULE()
                    {
                        Created = DateTime.Now,
                        ValidFrom = changeDate,
                        eScheduleTask = (int)TRecProfileEntry.Holidayprofile,
                    };
                    _trecProfile.tblSCHEDULE.Add(_last);

                    _holidayProfile = timecardDB.tblHOLIDAY_PROFILE.Where(t => t.Name == holidayProfile).FirstOrDefault();
                    if (_holidayProfile != null)
                    {
                        _last.tblHOLIDAY_PROFILE.Add(_holidayProfile);
                    }
                    else
                    {
                        defaultHolidayProfile = DbHelper.GetDefaultHolidayProfile(timecardDB);
                        _holidayProfile = timecardDB.tblHOLIDAY_PROFILE.Where(t => t.Id == defaultHolidayProfile).FirstOrDefault();
                        if (_holidayProfile != null)
                        {
                            _last.tblHOLIDAY_PROFILE.Add(_holidayProfile);
                        }
                    }
                }
            }
            // Stays false when a working schedule exists but its column is inactive, so monthly
            // target hours are then left untouched.
            var createNewSchedule = false;
            // Unlike the holiday section, the working schedule comes from DbHelper for changeDate.
            // logic keeps pointing at that schedule even when a newer one is appended below, and
            // is used again for the date comparison and the recognition check.
            var logic = DbHelper.GetLastCreatedSchedule(timecardDB, _trecProfile.Id, changeDate, (int)TRecProfileEntry.Workingprofile);
            activeColumns.TryGetValue("WorkingtimeProfile", out _workingProfileSecondColumnActive);
            if (logic == null)
            {
                logic = new tblSCHEDULE()
                {
                    Created = DateTime.Now,
                    ValidFrom = new DateTime(2021, 1, 1),
                    eScheduleTask = (int)TRecProfileEntry.Workingprofile,
                };
                _trecProfile.tblSCHEDULE.Add(logic);

                _workingProfile = null;
                // On creation the named profile is used only when a name is given and the column
                // is active; otherwise the profile with the lowest Id is taken.
                if (!string.IsNullOrEmpty(trProfile) && _workingProfileSecondColumnActive)
                {
                    _workingProfile = timecardDB.tblWORKING_PROFILE.Where(t => t.Name == trProfile).FirstOrDefault();
                }

                if (_workingProfile == null)
                {
                    _workingProfile = timecardDB.tblWORKING_PROFILE.OrderBy(t => t.Id).FirstOrDefault();
                }

                if (_workingProfile != null)
                {
                    logic.tblWORKING_PROFILE.Add(_workingProfile);
                }

                // Whether the resulting profile counts target hours per month decides below
                // whether monthly target hours are maintained.
                createNewSchedule = _workingProfile.eTargetType == (int)WorkingProfileTypes.Month;
            }
            else if (_workingProfileSecondColumnActive)
            {
                _workingProfile = logic.tblWORKING_PROFILE.FirstOrDefault();
                if (_workingProfile != null)
                {
                    if (_workingProfile.Name != trProfile)
                    {
                        var newLogic = new tblSCHEDULE()
                        {
                            Created = DateTime.Now,
                            ValidFrom = changeDate,
                            eScheduleTask = (int)TRecProfileEntry.Workingprofile,
                        };
                        _trecProfile.tblSCHEDULE.Add(newLogic);

                        _workingProfile = null;
                        if (!string.IsNullOrEmpty(trProfile))
                        {
                            _workingProfile = timecardDB.tblWORKING_PROFILE.Where(t => t.Name == trProfile).FirstOrDefault();
                        }

                        if (_workingProfile == null)
                        {
                            // An empty or unknown imported name falls back to the first working
                            // profile the query returns, without the Id ordering used on creation.
                            _workingProfile = timecardDB.tblWORKING_PROFILE.FirstOrDefault();
                        }

                        if (_workingProfile != null)
                        {
                            newLogic.tblWORKING_PROFILE.Add(_workingProfile);
                            createNewSchedule = _workingProfile.eTargetType == (int)WorkingProfileTypes.Month;
                        }
                    }
                    else
                    {
                        // Same name as before: monthly target hours are still checked when the
                        // current profile is monthly.
                        createNewSchedule = _workingProfile.eTargetType == (int)WorkingProfileTypes.Month;
                    }
                }
            }
            if (createNewSchedule)
            {
                var needNewForMonthlyTargetHours = false;
                var missingTargetHoursValue = false;
                // The latest monthly entry is looked up as of today, not as of changeDate.
                var lastMonthlyLogic = DbHelper.GetLastCreatedSchedule(timecardDB, _trecProfile.Id, DateTime.Today, (int)TRecProfileEntry.Monthlytargethours);
                // A new monthly entry is needed when none exists, when the latest one has no
                // value, or when the imported value differs, e.g. stored 160 against imported 150.
                // It is also needed when nothing is imported but the monthly entry starts after
                // the working schedule in logic.
                if (lastMonthlyLogic != null)
                {
                    var lastTargetHours = lastMonthlyLogic.ltblSCHEDULE_DECIMAL.FirstOrDefault();
                    if (lastTargetHours == null)
                    {
                        needNewForMonthlyTargetHours = true;
                    }
                    else if (monthlyTargetHours == null)
                    {
                        if (lastMonthlyLogic.ValidFrom > logic.ValidFrom)
                        {
                            needNewForMonthlyTargetHours = true;
                        }
                    }
                    else if ((float)lastTargetHours.Value != monthlyTargetHours.Value)
                    {
                        needNewForMonthlyTargetHours = true;
                    }
                    // True only for an existing entry without a value; that case is dated at the
                    // fixed initial date, all others at the first day of changeDate's month.
                    missingTargetHoursValue = lastTargetHours == null;
                }
                else
                {
                    needNewForMonthlyTargetHours = true;
                }

                if (needNewForMonthlyTargetHours)
                {
                    // ValidFrom example: a changeDate on the 17th of a month gives the 1st of that
                    // month.
                    var _logic = new tblSCHEDULE()
                    {
                        Created = DateTime.Now,
                        ValidFrom = missingTargetHoursValue ? new DateTime(2021, 1, 1) : new DateTime(changeDate.Year, changeDate.Month, 1), //Damit es bei Kopftext-Änderung gültig ist
                        eScheduleTask = (int)TRecProfileEntry.Monthlytargethours,
                    };
                    // && binds tighter than ||, so 40 is stored when the column is present and
                    // false, or when nothing was imported; a missing key alone does not force 40.
                    // Example: column inactive with 150 imported stores 40.
                    if (activeColumns.TryGetValue("MonthlyTargetHours", out bool _monthlyTargetHours) && _monthlyTargetHours == false || monthlyTargetHours == null)
                    {
                        monthlyTargetHours = 40;
                    }
                    _logic.ltblSCHEDULE_DECIMAL.Add(new ltblSCHEDULE_DECIMAL()
                    {
                        Value = (decimal)monthlyTargetHours.Value,
                    });
                    _trecProfile.tblSCHEDULE.Add(_logic);
                }
            }

            // First day of month is created once with the imported value whatever the column flag
            // says; later it is replaced only when the column is active and the value differs.
            _last = _trecProfile.tblSCHEDULE
                .Where(t => t.eScheduleTask == (int)TRecProfileEntry.FirstDayOfMonth)
                .LastOrDefault();
            if (_last == null)
            {
                _last = new tblSCHEDULE()
                {
                    Created = DateTime.Now,
                    ValidFrom = new DateTime(2021, 1, 1),
                    eScheduleTask = (int)TRecProfileEntry.FirstDayOfMonth,
                };
                _trecProfile.tblSCHEDULE.Add(_last);

                _last.ltblSCHEDULE_INT.Add(new ltblSCHEDULE_INT()
                {
                    Value = firstDayOfMonth,
                });
            }
            else if (activeColumns.TryGetValue("FirstDayOfMonth", out bool _firstDayOfMonth) && _firstDayOfMonth)
            {
                // An entry without an integer value counts as 1, so importing 1 onto it adds
                // nothing, while any other day appends a schedule from changeDate.
                var lastFirstDayOfMonth = _last.ltblSCHEDULE_INT.Select(t => t.Value).DefaultIfEmpty(1).FirstOrDefault();
                if (lastFirstDayOfMonth != firstDayOfMonth)
                {
                    _last = new tblSCHEDULE()
                    {
                        Created = DateTime.Now,
                        ValidFrom = changeDate,
                        eScheduleTask = (int)TRecProfileEntry.FirstDayOfMonth,
                    };
                    _trecProfile.tblSCHEDULE.Add(_last);

                    _last.ltblSCHEDULE_INT.Add(new ltblSCHEDULE_INT()
                    {
                        Value = firstDayOfMonth,
                    });
                }
            }

            // Leave, like the working profile, is fetched through DbHelper for changeDate.
            var leaveLogic = DbHelper.GetLastCreatedSchedule(timecardDB, _trecProfile.Id, changeDate, (int)TRecProfileEntry.Leave);
            if (leaveLogic == null)
            {
                leaveLogic = new tblSCHEDULE()
                {
                    Created = DateTime.Now,
                    ValidFrom = new DateTime(2021, 1, 1),
                    eScheduleTask = (int)TRecProfileEntry.Leave,
                };
                _trecProfile.tblSCHEDULE.Add(leaveLogic);

                // Hour-based values are multiplied by 3600, e.g. 200 hours gives 720000. A
                // negative import is replaced by a fixed default, 864000 for hours and 30 for
                // other types.
                var numberOfHoursToInt = numberOfHolidays;
                if (leaveType == (byte)eLeaveType.Hours)
                {
                    // "Hours" are saved in seconds
                    numberOfHoursToInt = numberOfHoursToInt < 0 ? 864000f : numberOfHoursToInt * 3600;
                }
                else if (numberOfHoursToInt < 0)
                {
                    numberOfHoursToInt = 30;
                }

                leaveLogic.ltblSCHEDULE_LEAVE.Add(new ltblSCHEDULE_LEAVE()
                {
                    Leave = numberOfHoursToInt,
                    eType = leaveType,
                    eFirstAt = firstAt
                });
            }
            else if (activeColumns.TryGetValue("NumberOfHolidays", out bool _numberOfHolidays) && _numberOfHolidays)
            {
                // Only the first leave entry is compared; a negative import or a schedule without
                // a leave entry leaves everything unchanged.
                var _leave = leaveLogic.ltblSCHEDULE_LEAVE.FirstOrDefault();
                if (_leave != null && numberOfHolidays >= 0)
                {
                    var value = numberOfHolidays;
                    // The imported leaveType decides the conversion, matching the type the new
                    // entry is stored under.
                    if (leaveType == (byte)eLeaveType.Hours)
                    {
                        // "Hours" are saved in seconds
                        value = value * 3600;
                    }

                    // Any difference in amount, first-at value or type appends a schedule from
                    // changeDate. Example: stored 720000 and 200 hours imported gives 720000, so
                    // nothing is added unless firstAt or the type changed.
                    if (_leave.Leave != value || _leave.eFirstAt != firstAt || _leave.eType != leaveType)
                    {
                        leaveLogic = new tblSCHEDULE()
                        {
                            Created = DateTime.Now,
                            ValidFrom = changeDate,
                            eScheduleTask = (int)TRecProfileEntry.Leave,
                        };
                        _trecProfile.tblSCHEDULE.Add(leaveLogic);

                        leaveLogic.ltblSCHEDULE_LEAVE.Add(new ltblSCHEDULE_LEAVE()
                        {
                            Leave = value,
                            eType = leaveType,
                            eFirstAt = firstAt
                        });
                    }
                }
            }

            // Stays empty for a null or empty template string, which triggers the default accounts
            // on first creation.
            var calcAccounts = new string[] { };
            if (!string.IsNullOrEmpty(calculationTemplates))
            {
                calcAccounts = Parse(calculationTemplates);
            }

            // Taken from the collection, not through DbHelper, so changeDate plays no part in
            // choosing it.
            var calculationLogic = _trecProfile.tblSCHEDULE
                .Where(t => t.eScheduleTask == (int)TRecProfileEntry.Calculation)
                .LastOrDefault();
            if (calculationLogic == null)
            {
                calculationLogic = new tblSCHEDULE()
                {
                    Created = DateTime.Now,
                    ValidFrom = new DateTime(2021, 1, 1),
                    eScheduleTask = (int)TRecProfileEntry.Calculation,
                };
                _trecProfile.tblSCHEDULE.Add(calculationLogic);

                // All calculation links of a schedule hang off one tblSCHEDULE_MULTIPLE container.
                var multiple = new tblSCHEDULE_MULTIPLE()
                {
                };
                calculationLogic.tblSCHEDULE_MULTIPLE.Add(multiple);

                if (calcAccounts.Length == 0)
                {
                    calcAccounts = new string[] { "Gleitzeit", "Urlaub" };
                }

                // used holds Ids already linked, so a name listed twice yields one link; names
                // without a matching tblCALCULATION row are skipped silently.
                var used = new List<int>();
                foreach (var calcAccount in calcAccounts)
                {
                    var calc = timecardDB.tblCALCULATION.Where(s => s.Name == calcAccount).FirstOrDefault();
                    if (calc != null && used.Contains(calc.Id) == false)
                    {
                        multiple.ltblSCHEDULE_CALCULATION.Add(new ltblSCHEDULE_CALCULATION()
                        {
                            refCalculation = calc.Id,
                            Show = true,
                        });
                        used.Add(calc.Id);
                    }
                }
            }
            else if (activeColumns.TryGetValue("CalculationTemplates", out bool _calculation) && _calculation)
            {
                // Rebuilds the current account names in link order and compares them to the raw
                // imported string, so formatting counts: stored Gleitzeit,Urlaub against imported
                // Gleitzeit, Urlaub is a change. A link whose calculation is gone contributes an
                // empty name.
                var newest = string.Empty;
                var _multiple = calculationLogic.tblSCHEDULE_MULTIPLE.FirstOrDefault();
                if (_multiple != null)
                {
                    foreach (var c in _multiple.ltblSCHEDULE_CALCULATION)
                    {
                        newest += timecardDB.tblCALCULATION.Where(t => t.Id == c.refCalculation).Select(t => t.Name).FirstOrDefault() + ",";
                    }
                }

                // Removes the comma the loop leaves at the end, e.g. Gleitzeit,Urlaub, becomes
                // Gleitzeit,Urlaub.
                newest = newest.Trim(',');

                if (newest != calculationTemplates)
                {
                    calculationLogic = new tblSCHEDULE()
                    {
                        Created = DateTime.Now,
                        ValidFrom = changeDate,
                        eScheduleTask = (int)TRecProfileEntry.Calculation,
                    };
                    _trecProfile.tblSCHEDULE.Add(calculationLogic);

                    var multiple = new tblSCHEDULE_MULTIPLE()
                    {
                    };
                    calculationLogic.tblSCHEDULE_MULTIPLE.Add(multiple);

                    // Replacement links come from the parsed names without duplicate filtering; a
                    // name with a leading space from Parse matches no calculation.
                    foreach (var calcAccount in calcAccounts)
                    {
                        var calc = timecardDB.tblCALCULATION.Where(s => s.Name == calcAccount).FirstOrDefault();
                        if (calc != null)
                        {
                            multiple.ltblSCHEDULE_CALCULATION.Add(new ltblSCHEDULE_CALCULATION()
                            {
                                refCalculation = calc.Id,
                                Show = true,
                            });
                        }
                    }
                }
            }

            // Stays null unless the recognition column is active and a name is given; null later
            // means no recognition and can close the current link.
            tblWORKING_PROFILE_RECOGNITION _ProfileRecognition = null;

            if (activeColumns.TryGetValue("ProfileRecognition", out bool _profileRecognition) && _profileRecognition)
            {
                if (!string.IsNullOrEmpty(profileRecognition))
                {
                    _ProfileRecognition = timecardDB.tblWORKING_PROFILE_RECOGNITION.Where(t => t.Name == profileRecognition).FirstOrDefault();
                    if (_ProfileRecognition == null)
                    {
                        // An unknown name creates a new recognition with UseFirstCO set, added to
                        // the context directly.
                        _ProfileRecognition = new tblWORKING_PROFILE_RECOGNITION();
                        _ProfileRecognition.Name = profileRecognition;
                        _ProfileRecognition.UseFirstCO = true;
                        timecardDB.tblWORKING_PROFILE_RECOGNITION.Add(_ProfileRecognition);
                    }
                }
            }

            // Uses the working profile chosen above or, if none was chosen, the first one on
            // logic. The throw ends the method, but schedules already added above remain in the
            // context.
            if (_ProfileRecognition != null && logic != null)
            {
                tblWORKING_PROFILE workingProfile = null;
                workingProfile = _workingProfile ?? logic.tblWORKING_PROFILE.FirstOrDefault();
                if (workingProfile != null && workingProfile.BeginAddHours != 0)
                {
                    log.Fatal("failedperson for RecoPostponed: " + person.Id + " " + person.Surname + "," + person.Firstname);
                    throw new Exception(Timerecording.Timerecording.ErrorProfileRecoPostponedWithPerson + " " + person.Surname + ", " + person.Firstname);
                }
            }

            // Finds the link valid on changeDate: ValidFrom not after it and ValidTo open or not
            // before it.
            var workingProfileRecognition = _trecProfile.ltblTREC_PROFILE_WP_RECOGNITION.Where(t => t.ValidFrom <= changeDate && (t.ValidTo == null || t.ValidTo.Value >= changeDate)).FirstOrDefault();
            if (workingProfileRecognition != null)
            {
                // Same recognition as imported: cleared so no duplicate link is added.
                if (_ProfileRecognition != null && workingProfileRecognition.refWorkingProfileRecognition == _ProfileRecognition.Id)
                {
                    _ProfileRecognition = null;   // es wurde nix verändert
                }
                else
                {
                    // No recognition imported: the current link is closed on changeDate, but only
                    // when the column is active, e.g. an empty name in an active column. A
                    // different recognition closes it the day before, so with the inclusive
                    // ValidTo check above old and new do not overlap.
                    if (_ProfileRecognition == null)
                    {
                        if (_profileRecognition)
                        {
                            workingProfileRecognition.ValidTo = changeDate;
                        }
                    }
                    else
                    {
                        workingProfileRecognition.ValidTo = changeDate.AddDays(-1);
                    }
                }
            }

            // Adds an open-ended link from changeDate through the context, referencing both sides
            // by Id.
            if (_ProfileRecognition != null)
            {
                var workingProfileRecognition_ = new ltblTREC_PROFILE_WP_RECOGNITION
                {
                    refTRecProfile = _trecProfile.Id,
                    refWorkingProfileRecognition = _ProfileRecognition.Id,
                    ValidFrom = changeDate,
                    ValidTo = null
                };
                timecardDB.ltblTREC_PROFILE_WP_RECOGNITION.Add(workingProfileRecognition_);
            }
        }

        /// <summary>
        /// Returns the column letters of an A1-style reference: B7 gives B, AB12 gives AB. Only the
        /// first two characters are inspected, and a reference shorter than two characters gives an
        /// empty string.
        /// </summary>
        private string GetExcelColumn(StringValue excelCell)
        {
            var value = excelCell.Value;

            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            else if (value.Length < 2)
            {
                return string.Empty;
            }
            // Letters of first char left from AA? Then both are relevant.
            else if (value[1] < 'A')
            {
                return value.Substring(0, 1);
            }
            else
            {
                return value.Substring(0, 2);
            }
        }

        /// <summary>
        /// Splits a comma-separated list where a field may be wrapped in double quotes, keeping
        /// commas inside them: a,"b,c",d gives a, b,c and d. Quotes cannot be escaped and nothing
        /// is trimmed, so a, b gives a and a field with a leading space.
        /// </summary>
        private string[] Parse(string line)
        {
            var list = new List<string>();

            var work = line;
            while (work.Length > 0)
            {
                if (work[0] == '"')
                {
                    var end = work.IndexOf('"', 1);
                    // An opening quote without a closing one ends parsing and drops the rest.
                    if (end < 0)
                    {
                        work = string.Empty;
                    }
                    else
                    {
                        list.Add(work.Substring(1, end - 1));
                        work = work.Substring(end + 1);
                        // After a closing quote a comma is skipped, and other text of two or more
                        // characters is dropped. A single leftover character is parsed as its own
                        // field: "a", gives a and an empty string.
                        if (work.Length > 1)
                        {
                            if (work[0] == ',')
                            {
                                work = work.Substring(1);
                            }
                            else
                            {
                                work = string.Empty;
                            }
                        }
                    }
                }
                else
                {
                    // Unquoted fields run to the next comma; empty fields between commas are kept,
                    // so a,,b gives a, empty and b, but a trailing comma adds nothing because the
                    // loop stops once the rest is empty.
                    var split = work.IndexOf(',');
                    if (split < 0)
                    {
                        list.Add(work);
                        work = string.Empty;
                    }
                    else
                    {
                        list.Add(work.Substring(0, split));
                        work = work.Substring(split + 1);
                    }
                }
            }

            return list.ToArray();
        }
    }
}
