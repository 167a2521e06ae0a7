/*
 * Serves the access-control settings pages and their JSON endpoints. Alarm settings are read
 * through uspGetSettings, keyed by a column of the first viewSettingsKeyname row, and written
 * through one stored procedure per setting. UpdateFiles deletes any pending update command for
 * active, non-deleted devices of eType 1 to 3 and saves. It then queues a new command for those
 * with access entries and saves again. RefreshInfo takes device ids, such as those UpdateFiles
 * returned, and reports each device's command state from whether the row still exists and whether
 * its validation time has passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;

using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.WebServer.Controllers.ZuKo
{
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class ACSettingsController : TcDbController
    {
        [Brabenia.TimeCard.WebServer.Filter.TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.RT_AC, Operations = Brabenia.TimeCard.WebServer.Security.Operation.View)]
        [HttpGet]
        public ActionResult Alarms()
        {
            ViewBag.PageName = "Konfiguration Alarmmeldungen";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            return View();
        }

        [Brabenia.TimeCard.WebServer.Filter.TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.RT_AC, Operations = Brabenia.TimeCard.WebServer.Security.Operation.View)]
        [HttpGet]
        public ActionResult GetAlarmSettings()
        {
            ZuKoSettingsView settings = new ZuKoSettingsView();

            // The key name comes from the first row of viewSettingsKeyname, and only the hour and
            // minute of the stored timestamp are used. If either query returns no rows, the member
            // access after FirstOrDefault throws NullReferenceException.
            var dt = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().ZukoUpdateTime).FirstOrDefault().TimestampValue;
            if (dt.HasValue)
            {
                // Both parts are zero-padded to two digits with no separator, so 7:05 gives "07",
                // "05" and UpdateTime "0705".
                string hour = dt.Value.Hour.ToString();
                if (hour.Length < 2)
                {
                    hour = "0" + hour;
                }
                string minute = dt.Value.Minute.ToString();
                if (minute.Length < 2)
                {
                    minute = "0" + minute;
                }
                settings.UpdateTime = hour + minute;
            }
            else
            {
                // With no stored time, the client gets midnight as "0000".
                settings.UpdateTime = "0000";
            }
            // Null values fall back to false or 0, except MessageProfile, which falls back to -1.
            settings.LockedKey = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().ZukoAlarmLockedKey).FirstOrDefault().BooleanValue.GetValueOrDefault();
            settings.InvalidAccess = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().ZukoAlarmInvalidAccess).FirstOrDefault().IntValue.GetValueOrDefault();
            settings.NotTransmitted = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().ZukoAlarmNotTransmitted).FirstOrDefault().BooleanValue.GetValueOrDefault();
            settings.MessageProfile = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().ZukoAlarmMessageProfile).FirstOrDefault().IntValue.GetValueOrDefault(-1);

            return Content(JsonConvert.SerializeObject(settings), "application/json");
        }

        [Brabenia.TimeCard.WebServer.Filter.TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.RT_AC, Operations = Brabenia.TimeCard.WebServer.Security.Operation.Update)]
        [HttpPost]
        public ActionResult SetAlarmSettings(ZuKoSettingsView settings)
        {
            // The response starts as success (code 0) and is only overwritten when the time fails
            // validation.
            ErrorResultView ret = new ErrorResultView() { Code = 0, Text = "Die Konfiguration der Zutrittskontrolle wurde geändert." };

            int hour = -1;
            int minute = -1;
            // Four characters are read as HHMM, and five as HH?MM, skipping index 2 whatever it
            // holds. For example, "0730" and "07:30" both give hour 7, minute 30. Any other length
            // leaves -1 and fails the check below. A non-digit part makes Int32.Parse throw
            // FormatException, and a null UpdateTime throws before any check.
            if (settings.UpdateTime.Length == 4)
            {
                hour = Int32.Parse(settings.UpdateTime.Substring(0, 2));
                minute = Int32.Parse(settings.UpdateTime.Substring(2, 2));
            }
            else if (settings.UpdateTime.Length == 5)
            {
                hour = Int32.Parse(settings.UpdateTime.Substring(0, 2));
                minute = Int32.Parse(settings.UpdateTime.Substring(3, 2));
            }
            // On an invalid time, code 10 is returned and none of the settings are written.
            if (hour < 0 || hour > 23 || minute < 0 || minute >=60)
            {
                ret.Text = "Die Uhrzeit für die Aktualisierung hat ein ungültiges Format.";
                ret.Code = 10;
                return Content(JsonConvert.SerializeObject(ret), "application/json");
            }
            // The date is fixed at 1 January 2000 and only hour and minute carry the setting,
            // which matches what GetAlarmSettings reads back.
            timecardDB.uspSetZuKoUpdateTime(new DateTime(2000, 1, 1, hour, minute, 0));
            timecardDB.uspSetZuKoLockedKey(settings.LockedKey);
            timecardDB.uspSetZuKoInvalidAccess(settings.InvalidAccess);
            timecardDB.uspSetZuKoNotTransmitted(settings.NotTransmitted);
            timecardDB.uspSetZuKoMessageProfile(settings.MessageProfile);
            return Content(JsonConvert.SerializeObject(ret), "application/json");
        }

        [Brabenia.TimeCard.WebServer.Filter.TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.MAINTENANCE, Operations = Brabenia.TimeCard.WebServer.Security.Operation.Update)]
        [HttpGet]
        public ActionResult UpdateTerminals()
        {
            // This default and the format built below use a colon, unlike GetAlarmSettings. For
            // example, 7:05 becomes "07:05".
            string alarmtime = "00:00";
            var dt = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().ZukoUpdateTime).FirstOrDefault().TimestampValue;
            if (dt.HasValue)
            {
                string hour = dt.Value.Hour.ToString();
                if (hour.Length < 2)
                {
                    hour = "0" + hour;
                }
                string minute = dt.Value.Minute.ToString();
                if (minute.Length < 2)
                {
                    minute = "0" + minute;
                }
                alarmtime = hour + ":" + minute;
            }

            ViewBag.PageName = "Zutrittsinfo aktualisieren";
            ViewBag.UpdateTime = alarmtime;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            return View();
        }

        [Brabenia.TimeCard.WebServer.Filter.TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.MAINTENANCE, Operations = Brabenia.TimeCard.WebServer.Security.Operation.Update)]
        [HttpGet]
        public ActionResult UpdateFiles()
        {
            List<ACUpdateStateView> devices = new List<ACUpdateStateView>();

            ErrorResultView ret = new ErrorResultView() { Code = 0, Text = "Die Zutrittsinformationen wird bei allen Eingängen aktualisiert." };

            // Only active, non-deleted devices of eType 1, 2 or 3 are processed, and the list is
            // reused by both loops below.
            var terminals = timecardDB.tblDEVICE.Where(t => (t.eType == 1 || t.eType == 2 || t.eType == 3) && !t.Deleted && t.Active).ToList();

            // eType 1 uses command 0, and eTypes 2 and 3 use command 9. RefreshInfo repeats these
            // two numbers, so both places must change together.
            int commandUpdateZukoDataT3 = 0;
            int commandUpdateZukoDataZbba = 9;

            foreach (var device in terminals)
            {
                tblDEVICE_COMMAND ci = null;

                if (device.eType == 1)
                {
                    // FirstOrDefault marks only one matching pending command per device for
                    // deletion, so any further duplicates stay.
                    ci = timecardDB.tblDEVICE_COMMAND.Where(t => t.refDevice == device.Id && t.Command == commandUpdateZukoDataT3).FirstOrDefault();
                    if (ci != null)
                    {
                        timecardDB.Entry(ci).State = System.Data.Entity.EntityState.Deleted;
                    }
                }
                else if (device.eType == 2 || device.eType == 3)
                {
                    ci = timecardDB.tblDEVICE_COMMAND.Where(t => t.refDevice == device.Id && t.Command == commandUpdateZukoDataZbba).FirstOrDefault();
                    if (ci != null)
                    {
                        timecardDB.Entry(ci).State = System.Data.Entity.EntityState.Deleted;
                    }
                }
            }
            // The deletions are committed in their own save before any new command is added.
            DbHelper.SaveChanges(timecardDB, ret, "Fehler beim Eintragen der Aktualisierungsanforderungen", true);

            foreach (var device in terminals)
            {
                // A device with no tblAC_ACCESS rows loses its old command but gets no new one,
                // and it is left out of the returned list.
                if (device.tblAC_ACCESS.Any())
                {
                    int command = device.eType == 1 ? commandUpdateZukoDataT3 : commandUpdateZukoDataZbba;
                    // Validation holds only a time of day, three minutes after now. Created at
                    // 14:10, it is 14:13:00. Created at 23:58, it is 00:01, which RefreshInfo
                    // combines with the current date.
                    var tblDEVICE_COMMAND = new tblDEVICE_COMMAND()
                    {
                        refDevice = device.Id,
                        ExecuteTime = DateTime.Now,
                        Validation = DateTime.Now.AddMinutes(3).TimeOfDay,
                        Command = command,
                        Param_1 = default,
                        Param_2 = default,
                        Arguments = default
                    };
                    timecardDB.tblDEVICE_COMMAND.Add(tblDEVICE_COMMAND);

                    // Each queued device is reported as State 1 at once, the same value
                    // RefreshInfo gives while a command is still within its window.
                    ACUpdateStateView activity = new ACUpdateStateView()
                    {
                        DeviceId = device.Id,
                        DeviceName = device.Name,
                        State = 1
                    };
                    devices.Add(activity);
                }
            }
            DbHelper.SaveChanges(timecardDB, ret, "Fehler beim Eintragen der Aktualisierungsanforderungen", true);

            // Only the device list is serialized, and ret is not part of the response.
            return Content(JsonConvert.SerializeObject(devices), "application/json");
        }

        [HttpGet]
        public ActionResult RefreshInfo(string ids)
        {
            List<ACUpdateStateView> devices = new List<ACUpdateStateView>();

            if (!string.IsNullOrWhiteSpace(ids))
            {
                // Accepts "[3,7,12]" as well as "3,7,12", since brackets are trimmed only from the
                // ends. Tokens that fail TryParse, such as the empty one after a trailing comma,
                // are skipped, and surrounding whitespace like " 7" still parses.
                ids = ids.Trim('[').Trim(']');
                string[] values = ids.Split(',');

                foreach (string s in values)
                {
                    int terminalId = 0;
                    if (Int32.TryParse(s, out terminalId))
                    {
                        int state = 0;

                        // Unknown ids are skipped silently, and unlike UpdateFiles there is no
                        // Deleted or Active filter here.
                        var device = timecardDB.tblDEVICE.Where(t => t.Id == terminalId).FirstOrDefault();
                        if (device != null)
                        {
                            int commandUpdateZukoDataT3 = 0;
                            int commandUpdateZukoDataZbba = 9;
                            // Any eType other than 1 maps to command 9 here, while UpdateFiles
                            // only queues commands for eTypes 1 to 3.
                            int command = device.eType == 1 ? commandUpdateZukoDataT3 : commandUpdateZukoDataZbba;
                            string name = device.Name;
                            tblDEVICE_COMMAND ci = timecardDB.tblDEVICE_COMMAND.Where(t => t.refDevice == terminalId && t.Command == command).FirstOrDefault();
                            // State 2 means no matching command row exists. State 3 means the row
                            // exists but its Validation time on today's date has passed. For
                            // example, with Validation 14:13 at 14:20, the state is 3. Otherwise
                            // the state is 1. ExecuteTime is not considered, and a null Validation
                            // throws InvalidOperationException.
                            if (ci == null)
                            {
                                state = 2;
                            }
                            else if (DateTime.Today + ci.Validation.Value < DateTime.Now)
                            {
                                state = 3;
                            }
                            else
                            {
                                state = 1;
                            }

                            ACUpdateStateView activity = new ACUpdateStateView()
                            {
                                DeviceId = terminalId,
                                DeviceName = name,
                                State = state
                            };
                            devices.Add(activity);
                        }
                    }
                }
            }

            // Results follow the order of the ids and include only devices that were found.
            return Content(JsonConvert.SerializeObject(devices), "application/json");
        }
    }
}
