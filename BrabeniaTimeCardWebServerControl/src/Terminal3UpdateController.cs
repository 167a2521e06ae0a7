/*
 * Manages software updates for Terminal3 and T3Light devices through the inherited timecardDB
 * context and the session's Webclient. Index and GetDevices both read the reference version from
 * the configured Terminal3 update path, and GetDevices lists only devices whose stored version is
 * lower than it. UpdateDevices and UpdateDeviceWithIp both hand a device list to
 * UpdateDevicesInternal. That method queues local updates in tblSCHEDULEDUPDATES and resets the
 * UpdateT3Task schedule, or writes a device command plus a queue row for cloud updates.
 * IsUpdateInProgress and DeleteScheduledUpdates read and clear that same queue table.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using TcCore.terminal;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Actions with a TcUserAuthorizationFilter are guarded by the attribute; GetDevices and
    /// UpdateDevices check rights themselves and also accept the Office function.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class Terminal3UpdateController : TcDbController
    {
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Terminal, Operations = Operation.Read, Order = 0)]
        public ActionResult Index(int Id = -1)
        {
            this.ViewBag.PageName = "Terminal Update";
            this.ViewBag.Id = Id;
            // The session must hold a Webclient; the as cast yields null otherwise, and the
            // following member accesses throw.
            Webclient webclient = (HttpContext.Session["Webclient"] as Webclient);


            this.ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            // This is the same reference version GetDevices compares device versions against.
            this.ViewBag.T3Version = VersionReader.GetActualVersion(webclient.Config.Get(Settings.Terminal3_Update_Path));

            // These flags let the view enable or hide actions per operation right of the Terminal
            // function.
            this.ViewBag.IsSelectAllowed = webclient.IsFunctionAllowed(Function.Terminal, Operation.Read);
            this.ViewBag.IsInsertAllowed = webclient.IsFunctionAllowed(Function.Terminal, Operation.Create);
            this.ViewBag.IsUpdateAllowed = webclient.IsFunctionAllowed(Function.Terminal, Operation.Update);
            this.ViewBag.IsDeleteAllowed = webclient.IsFunctionAllowed(Function.Terminal, Operation.Delete);
            return View();
        }
        [HttpGet]
        public ActionResult GetDevices(DataSourceLoadOptions loadOptions)
        {
            Webclient webclient = (HttpContext.Session["Webclient"] as Webclient);

            // The call is refused only when the user has neither Terminal read nor Office read.
            if (!webclient.IsFunctionAllowed(Function.Terminal, Operation.Read)
                && !webclient.IsFunctionAllowed(Function.Office, Operation.Read))
            {
                throw new Exception("Sie sind nicht berechtigt diese Seite aufzurufen, bitte wenden Sie sich an den Systemadministrator. Benötiges Recht: " + "" + " Terminalverwaltung" + " Lesen");
            }

            Version actualversion = VersionReader.GetActualVersion(webclient.Config.Get(Settings.Terminal3_Update_Path));
            // The first eDeviceType row supplies the type codes for Terminal3 and T3Light used in
            // the query.
            var etype = timecardDB.eDeviceType.FirstOrDefault();
            // The inner join drops devices without a tblDEVICE_TSERVER row, and only active,
            // non-deleted devices of the two types are kept.
            var Result = (from device in timecardDB.tblDEVICE
                          join t3 in timecardDB.tblDEVICE_TSERVER on device.Id equals t3.refDevice
                          where (
                          (device.eType == etype.Terminal3 || device.eType == etype.T3Light)
                          && device.Active == true
                          && device.Deleted == false
                          )
                          orderby device.Name ascending
                          select new DeviceViewT3Update
                          {
                              Id = device.Id,
                              Name = device.Name + " (" + t3.SerialNumber + ")",
                              IpAddress = t3.Ip,
                              Version = device.Version
                          }).ToList();
            List<DeviceViewT3Update> devicesNeedUpdate = new List<DeviceViewT3Update>();
            foreach (DeviceViewT3Update device in Result.ToList())
            {
                Version version = new Version(0, 0, 0, 0);
                if (!string.IsNullOrWhiteSpace(device.Version))
                {
                    if (Version.TryParse(device.Version, out version))
                    {
                        if (version < actualversion)
                        {
                            devicesNeedUpdate.Add(device);
                        }
                    }
                }
            }
            // DataSourceLoader applies the grid's filter, sort and paging from loadOptions to the
            // already filtered list before it is serialized.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(devicesNeedUpdate, loadOptions)), "application/json");
        }
        /// <summary>
        /// Maps an UpdateState value to its display text; any other value is returned as its number
        /// in text form.
        /// </summary>
        private string getTextForState(int estate)
        {
            switch (estate)
            {
                case (int)UpdateState.inqueue:
                    return "In Warteschlange eingereiht";

                case (int)UpdateState.transfer:
                    return "Dateien werden übertragen";

                case (int)UpdateState.install:
                    return "Installation wird ausgeführt";

                case (int)UpdateState.success:
                    return "Erfolg - Neustart in 60 Sekunden";

                case (int)UpdateState.error:
                    return "Fehler - Neustart in 60 Sekunden";

                default:
                    return estate.ToString();
            }
        }
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Terminal, Operations = Operation.Read, Order = 0)]
        public ActionResult IsUpdateInProgress(DataSourceLoadOptions loadOptions)
        {
            // Any queue row counts as in progress, whatever its eState, so rows in success or
            // error state keep this true until they are deleted.
            bool isupdating = timecardDB.tblSCHEDULEDUPDATES.Any();
            return Content(JsonConvert.SerializeObject(isupdating), "application/json");
        }
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.Terminal, Operations = Operation.Update, Order = 0)]
        public ActionResult UpdateDeviceWithIp(string ip)
        {
            // The wrapped device has Id 0 and no Version, and cloud update is off, so it always
            // takes the local path with a null refDevice.
            return UpdateDevicesInternal(new List<DeviceViewT3Update>() { new DeviceViewT3Update() { IpAddress = ip } }, false);
        }
        ActionResult UpdateDevicesInternal(List<DeviceViewT3Update> pList, bool useCloudUpdate)
        {
            // This command code is written to tblDEVICE_COMMAND for cloud devices and is also used
            // to find their old pending commands.
            int commandUpdateSoftware = 11;
            // ermv starts as success; after each DbHelper.SaveChanges a nonzero Code is taken as
            // failure and returned at once.
            ErrorResultView ermv = new ErrorResultView() { Code = 0, Text = "Erfolgreich." };

            List<DeviceViewT3Update> localDevices = new List<DeviceViewT3Update>();
            List<DeviceViewT3Update> cloudDevices = new List<DeviceViewT3Update>();
            if (useCloudUpdate)
            {
                foreach (DeviceViewT3Update device in pList)
                {
                    if (device.Version != null)
                    {
                        if (Version.Parse(device.Version) >= new Version(5, 0, 7))
                        {
                            cloudDevices.Add(device);
                            continue;
                        }
                        localDevices.Add(device);
                    }
                    else
                    {
                        localDevices.Add(device);
                    }
                }
            }
            else
            {
                // Without cloud update every device is queued locally, whatever its version.
                localDevices = pList;
            }

            foreach (DeviceViewT3Update device in localDevices)
            {
                IPAddress address = null;
                // A null or invalid IP adds no queue row, but the task reset and save below still
                // run for that device.
                if (IPAddress.TryParse(device.IpAddress, out address))
                {
                    timecardDB.tblSCHEDULEDUPDATES.Add(new tblSCHEDULEDUPDATES()
                    {
                        IPAddress = device.IpAddress,
                        refDevice = (device.Id == 0) ? (int?)null : device.Id,
                        eState = (int)UpdateState.inqueue,
                        StartedAt = DateTime.Now,
                        CloudUpdate = false
                    });
                }
                // set the update task back to start new update check
                var systask = timecardDB.tblSCHEDULED_SYS_TASK.Where(t => t.Task.Contains("UpdateT3Task")).FirstOrDefault();
                // If no UpdateT3Task system task exists, the queue rows are still saved but no
                // schedule is reset.
                if (systask != null)
                {
                    var task = timecardDB.tblSCHEDULED_TASK.Where(st => st.Id == systask.refSCHEDULED_TASK).FirstOrDefault();
                    if (task != null)
                    {
                        // Restart imediatly
                        task.LastExecution = null;
                    }
                }
                // Saving happens once per local device, so on a failure the rows of earlier
                // devices stay committed and no cloud device is handled.
                DbHelper.SaveChanges(timecardDB, ermv, "Fehler beim Zurücksetzen der Aktualisierungsaufgabe: ", true);
                if (ermv.Code != 0) { return Content(Newtonsoft.Json.JsonConvert.SerializeObject(ermv)); }
            }

            foreach (DeviceViewT3Update device in cloudDevices)
            {
                tblDEVICE_COMMAND command = null;
                // Only the first pending command with this code per device is removed, so normally
                // only the new one remains after the next save.
                command = timecardDB.tblDEVICE_COMMAND
                .Where(t => t.refDevice == device.Id && t.Command == commandUpdateSoftware)
                .FirstOrDefault();
                if (command != null)
                {
                    timecardDB.Entry(command).State = EntityState.Deleted;
                }
            }
            // This save runs even with no cloud devices, and it must commit the deletions before
            // the new commands are added.
            DbHelper.SaveChanges(timecardDB, ermv, "Fehler beim Löschen der alten Befehle.", true);
            if (ermv.Code != 0) { return Content(Newtonsoft.Json.JsonConvert.SerializeObject(ermv)); }

            foreach (DeviceViewT3Update device in cloudDevices)
            {
                tblDEVICE_COMMAND command = new tblDEVICE_COMMAND()
                {
                    refDevice = device.Id,
                    ExecuteTime = DateTime.Now,
                    Validation = DateTime.Now.AddMinutes(3).TimeOfDay,
                    Command = commandUpdateSoftware,
                    Param_1 = null,
                    Param_2 = null,
                    Arguments = null
                };
                timecardDB.tblDEVICE_COMMAND.Add(command);
                timecardDB.tblSCHEDULEDUPDATES.Add(new tblSCHEDULEDUPDATES()
                {
                    IPAddress = device.IpAddress ?? device.Id.ToString(),
                    refDevice = (device.Id == 0) ? (int?)null : device.Id,
                    eState = (int)UpdateState.inqueue,
                    StartedAt = DateTime.Now,
                    CloudUpdate = true
                });
            }

            // Commands and queue rows are committed together, and ermv is returned whether or not
            // this save succeeded.
            DbHelper.SaveChanges(timecardDB, ermv, "Fehler beim Eintragen der Aktualisierungsanforderungen", true);
            return Content(Newtonsoft.Json.JsonConvert.SerializeObject(ermv));
        }
        [HttpPost]
        public ActionResult UpdateDevices(UpdateDeviceView model)
        {
            Webclient webclient = (HttpContext.Session["Webclient"] as Webclient);

            // As in GetDevices, either the Terminal or the Office update right is enough.
            if (!webclient.IsFunctionAllowed(Function.Terminal, Operation.Update)
                && !webclient.IsFunctionAllowed(Function.Office, Operation.Update))
            {
                throw new Exception("Sie sind nicht berechtigt diese Seite aufzurufen, bitte wenden Sie sich an den Systemadministrator. Benötiges Recht: " + "" + " Terminalverwaltung" + " Ändern");
            }

            // Ids are looked up without the Active, Deleted or type filters of GetDevices, and ids
            // without a matching device and TSERVER row are silently left out.
            List<DeviceViewT3Update> pList = (from device in timecardDB.tblDEVICE
                                              join t3 in timecardDB.tblDEVICE_TSERVER on device.Id equals t3.refDevice
                                              where (model.pList.Contains(device.Id))
                                              select new DeviceViewT3Update
                                              {
                                                  Id = device.Id,
                                                  Name = device.Name + " (" + t3.SerialNumber + ")",
                                                  IpAddress = t3.Ip,
                                                  Version = device.Version
                                              }).ToList();
            return UpdateDevicesInternal(pList, model.useCloudUpdate);
        }
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.Terminal, Operations = Operation.Update, Order = 0)]
        public ActionResult DeleteScheduledUpdates()
        {
            ErrorResultView ermv = new ErrorResultView() { Code = 0, Text = "Erfolgreich." };
            // Every queue row is loaded and removed, which also makes IsUpdateInProgress return
            // false afterwards.
            timecardDB.tblSCHEDULEDUPDATES.RemoveRange(timecardDB.tblSCHEDULEDUPDATES);
            DbHelper.SaveChanges(timecardDB, ermv, "Fehler beim Zurücksetzen der Warteschlange", true);
            return Content(Newtonsoft.Json.JsonConvert.SerializeObject(ermv));
        }
    }
}
