/*
 * Backs the terminal administration pages and their JSON endpoints. It lists the selectable
 * terminal models, loads and saves one device's settings across several related tables, and queues
 * device commands in tblDEVICE_COMMAND. It also deletes devices and hub sub-devices, and imports,
 * generates or exports the RSA key pair kept under the ZuKo settings keys. Device actions read and
 * write through the inherited timecardDB context, while the key methods open their own context
 * from the session's Webclient. GetDeviceDetails reaches the database through GetDeviceInfo and
 * GetDeviceSettings, which reuse GetTerminalModels to attach a model image and name. Most actions
 * answer with a JSON ErrorResultView whose Code is 0 on success, carrying German text; others
 * return views, a file or a bare HTTP status.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using TcCore.Utilities;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Every action first passes these two class-level filters. Most actions also carry a
    /// TcUserAuthorizationFilter naming the Availabilities function and the operation they need;
    /// GetDevices checks its rights in code instead.
    /// </summary>
    [BrabeniaAuthorize()]
    [PerformanceTestFilter()]
    public class DeviceController : TcDbController
    {
        /// <summary>
        /// Builds a fixed in-memory list without touching the database. The TerminalItem IDs are
        /// the same numbers stored as a device's eType and sent as DeviceType, which is how
        /// GetDeviceSettings matches a device to its picture and display name.
        /// </summary>
        public IEnumerable<TerminalItem> GetTerminalModels(bool disableNewTerminals)
        {
            IEnumerable<TerminalItem> models = null;
            // True yields the selection list used for creating a terminal: the placeholder ID 0
            // followed by IDs 2, 5, 3 and 6, all enabled. Models 1, 8 and 10 are absent from this
            // list.
            if (disableNewTerminals)
            {
                models = new TerminalItem[] {
                 new TerminalItem
                 {
                     ID=0,
                     Name="Bitte wählen...",
                     ImageSrc="../Content/Images/chooseTerminal_70x90.png",
                     disabled=false
                 },new TerminalItem
                 {
                     ID=2,
                     Name="Multiterminal RFID",
                     ImageSrc="../Content/Images/Multiterminal_des_70x90.png",
                     disabled=false
                 },new TerminalItem
                 {
                     ID=5,
                     Name="Select Terminal",
                     ImageSrc="../Content/Images/select_terminal_70x90.png",
                     disabled=false
                 },new TerminalItem
                 {
                     ID=3,
                     Name="Accessbox",
                     ImageSrc="../Content/Images/Accesbox_70x90.png",
                     disabled=false
                 },new TerminalItem
                 {
                     ID=6,
                     Name="Kommunikations-Hub",
                     ImageSrc="../Content/Images/Assa_Abloy_Hub_70x90.png",
                     disabled=false
                 }
             };
            }
            else
            {
                // False yields every known model (IDs 1, 2, 5, 3, 6, 8, 10), all marked disabled.
                // GetDeviceSettings looks devices up in this branch, so a device type missing here
                // gets no ImagePath or DeviceTypeName.
                models = new TerminalItem[] {
                    new TerminalItem
                    {
                        ID=1,
                        Name="Terminal 3",
                        ImageSrc="../Content/Images/terminal_3_70x90.png",
                        disabled=true
                    },new TerminalItem
                    {
                        ID=2,
                        Name="Multiterminal RFID",
                        ImageSrc="../Content/Images/Multiterminal_des_70x90.png",
                        disabled=true
                    },new TerminalItem
                    {
                        ID=5,
                        Name="Select Terminal",
                        ImageSrc="../Content/Images/select_terminal_70x90.png",
                        disabled=true
                    },new TerminalItem
                    {
                        ID=3,
                        Name="Accessbox",
                        ImageSrc="../Content/Images/Accesbox_70x90.png",
                        disabled=true
                    },new TerminalItem
                    {
                        ID=6,
                        Name="Kommunikations-Hub",
                        ImageSrc="../Content/Images/Assa_Abloy_Hub_70x90.png",
                        disabled=true
                    },new TerminalItem
                    {
                        ID=8,
                        Name="Terminal 3 Mini",
                        ImageSrc="../Content/Images/terminal3_mini_70x90.png",
                        disabled=true
                    },new TerminalItem{
                        ID=10,
                        Name="TerminalApp",
                        ImageSrc="../Content/Images/TerminalApp_72.png",
                        disabled=true
                    }
                };
            }

            return models;
        }

        /// <summary>
        /// Returns one device's settings as JSON. A positive id loads the stored device. Zero or a
        /// negative id returns a blank template for entering a new device.
        /// </summary>
        [HttpGet()]
        [TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.Availabilities,
            Operations = Brabenia.TimeCard.WebServer.Security.Operation.Read)]
        public ActionResult GetDeviceDetails(DataSourceLoadOptions loadOptions, int deviceId)
        {
            DeviceSettingsView model = null;

            if (deviceId > 0)
            {
                // GetDeviceSettings returns null for an id with no tblDEVICE row, and the
                // serialized response is then the JSON literal null.
                model = GetDeviceInfo(deviceId);
                if (model != null)
                    model.Id = deviceId;
            }
            else
            {
                // Every nested object is created, so the serialized template has objects rather
                // than nulls in these fields.
                model = new DeviceSettingsView();
                model.Device = new Device();
                model.DisplayLine = new DisplayLine();
                model.NewDevice = new Gen3Device();
                model.Bonobox = new BonoBox();
                model.ACSettings = new ACSettings();
                // The value -1 falls into SaveDeviceSettings' branch for zero or less, which
                // removes all project links instead of assigning one.
                model.SpecialModeOneProject = -1;
                model.Id = -1;
            }

            return Content(JsonConvert.SerializeObject(model), "application/json");
        }

        public ActionResult GetTerminals(bool disableNewTerminals, DataSourceLoadOptions loadOptions)
        {
            // DataSourceLoader applies the DevExtreme load options (filtering, sorting, paging) to
            // the fixed model list before it is serialized.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load<TerminalItem>(GetTerminalModels(disableNewTerminals), loadOptions)), "application/json");
        }

        /// <summary>
        /// Prepares the terminal overview page. The ViewBag carries the page name, the current
        /// person's name, the user's insert, change and delete rights for Availabilities, and a
        /// flag telling whether free "Accesscontrol" licences exist.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.Availabilities,
            Operations = Brabenia.TimeCard.WebServer.Security.Operation.Read)]
        public ActionResult Index(int? key)
        {
            ViewBag.PageName = "Terminals";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            // The Webclient is read from the session without a null check, so this action expects
            // a logged-in session that holds one.
            Webclient webClient = (Session["Webclient"] as Webclient);
            ViewBag.IsInsertAllowed = webClient.IsFunctionAllowed(Brabenia.TimeCard.WebServer.Security.Function.Availabilities, Brabenia.TimeCard.WebServer.Security.Operation.Insert);
            ViewBag.IsUpdateAllowed = webClient.IsFunctionAllowed(Brabenia.TimeCard.WebServer.Security.Function.Availabilities, Brabenia.TimeCard.WebServer.Security.Operation.Change);
            ViewBag.IsDeleteAllowed = webClient.IsFunctionAllowed(Brabenia.TimeCard.WebServer.Security.Function.Availabilities, Brabenia.TimeCard.WebServer.Security.Operation.Delete);
            ViewBag.Id = 1;
            // The stored procedure writes its result into this output parameter named "count".
            ObjectParameter licCount = new ObjectParameter("count", typeof(int));
            try
            {
                TIMECARDEntities tCExt = (TIMECARDEntities)this.timecardDB;
                // The cast to TIMECARDEntities is needed because uspGetFreeLics is called on that
                // concrete context type.
                tCExt.uspGetFreeLics("Accesscontrol", licCount);
            }
            catch
            {
                ViewBag.HasZuKoLicence = 0;
            }

            // The flag is taken from the output count: for example, 3 free licences give 1, while
            // 0 or a negative count gives 0.
            if ((int)licCount.Value <= 0)
            {
                ViewBag.HasZuKoLicence = 0;
            }
            else
                ViewBag.HasZuKoLicence = 1;

            return View();
        }

        /// <summary>
        /// Returns the Initialized flag from the device's tblDEVICE_TSERVER row. Any exception,
        /// including the one raised when no row exists and device is null, is caught, and the
        /// method then returns false.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.Availabilities,
            Operations = Brabenia.TimeCard.WebServer.Security.Operation.Insert | Brabenia.TimeCard.WebServer.Security.Operation.Change)]
        public bool CheckIfTerminalIsInitialized(int terminalId)
        {
            tblDEVICE_TSERVER device;
            bool initialized = false;

            try
            {
                // AsNoTracking keeps this read-only entity out of the context's change tracker, so
                // a later save in the same request will not include it.
                device = timecardDB.tblDEVICE_TSERVER.Where(dev => dev.refDevice == terminalId).AsNoTracking().FirstOrDefault();
                initialized = device.Initialized;
            }
            catch (Exception ex)
            {

            }

            return initialized;
        }

        [HttpPost()]
        [TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.Availabilities,
            Operations = Brabenia.TimeCard.WebServer.Security.Operation.Insert | Brabenia.TimeCard.WebServer.Security.Operation.Change)]
        public ActionResult SaveDeviceSettings(DeviceSettingsView settings)
        {
            // The result starts as success. The same object is handed to each DbHelper.SaveChanges
            // call below together with an error text, and it is finally serialized with the device
            // Id.
            ErrorResultView result = new ErrorResultView { Code = 0, Text = "Die Terminaleinstellungen wurde erfolgreich geändert." };

            if (settings == null)
            {
                result.Code = 10;
                result.Text = "Die Terminaleinstellungen konnten nicht gespeichert werden.";

                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            try
            {
                tblDEVICE_DISPLAYLINE displayLine;

                // A null device selects the creation branch. Only an existing device takes the
                // update branch.
                var device = timecardDB.tblDEVICE.SingleOrDefault(x => x.Id == settings.DeviceId);
                if (device != null)
                {
                    device.Name = settings.DeviceName;
                    device.Description = settings.Description;
                    device.Active = settings.Active;
                    device.MaxInterruptionTimeInSec = settings.MaxInterruptionTimeInSec;
                    device.PoolingTimeInSec = settings.PoolingTimeInSec;

                    // Types 1 and 8 keep their extra settings in tblDEVICE_TSERVER, and every
                    // other type keeps them in tblDEVICE_TCBONO. If the matching row is absent,
                    // the restart time, log level, IP and port are silently not stored.
                    if (settings.DeviceType == 1 || settings.DeviceType == 8) //New Terminal 3 or mini Gen3
                    {
                        tblDEVICE_TSERVER tServer = device.tblDEVICE_TSERVER.SingleOrDefault(x => x.refDevice == device.Id);
                        if (tServer != null)
                        {
                            // TimeSpan.Parse throws on bad input: "03:30:00" parses to three and a
                            // half hours, while "abc" raises a FormatException that the outer
                            // catch turns into code 12.
                            tServer.Restart = TimeSpan.Parse(settings.RestartTimeAsString);
                            tServer.IsLogLevelDetailed = settings.IsLogLevelDetailed;
                        }
                    }
                    else
                    {
                        tblDEVICE_TCBONO tcBonoDb = device.tblDEVICE_TCBONO.SingleOrDefault(x => x.refDevice == device.Id);
                        if (tcBonoDb != null)
                        {
                            tcBonoDb.Ip = settings.Ip;
                            tcBonoDb.Port = settings.Port;
                        }
                    }
                }
                else
                {
                    // Only type 1 is refused on creation. Type 8 and every other type go on to the
                    // IP check.
                    if (settings.DeviceType == 1)
                    {
                        result.Code = 10;
                        result.Text = "Beim Speichern der Terminaleinstellungen ist ein Fehler aufgetreten. Das ausgewählte Terminalmodell kann nur am Terminal eingerichtet werden.";

                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }

                    IPAddress address;
                    // Only new devices have their IP validated. An existing device takes
                    // settings.Ip as given. Input such as "abc" fails here and returns code 11
                    // before anything is written.
                    if (!IPAddress.TryParse(settings.Ip, out address))
                    {
                        result.Code = 11;
                        result.Text = "Beim Speichern der Terminaleinstellungen ist ein Fehler aufgetreten, die IP-Adresse hat ein falsches Format.";

                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }

                    // New devices always get Language "de-DE" and eInterface 1. Their eType is
                    // taken from DeviceType and never changed by the update branch.
                    device = new tblDEVICE();
                    device.Name = settings.DeviceName;
                    device.Description = settings.Description;
                    device.Active = settings.Active;
                    device.MaxInterruptionTimeInSec = settings.MaxInterruptionTimeInSec;
                    device.PoolingTimeInSec = settings.PoolingTimeInSec;
                    device.Language = "de-DE";
                    device.eInterface = 1;
                    device.eType = settings.DeviceType;

                    timecardDB.tblDEVICE.Add(device);

                    // This first save writes the new device before its child rows exist, which
                    // gives the row the key that the refDevice values set further down use. If a
                    // later step throws, this row stays in the database.
                    DbHelper.SaveChanges(this.timecardDB, result, "Fehler beim Einfügen oder Ändern des Terminals");

                    // For a device created a moment ago, this collection is normally empty, so a
                    // new tblDEVICE_TCBONO row is built below.
                    tblDEVICE_TCBONO tcBonoDb = device.tblDEVICE_TCBONO.SingleOrDefault(x => x.refDevice == device.Id);
                    
                    if (tcBonoDb == null)
                    {
                        tcBonoDb = new tblDEVICE_TCBONO();

                        // The communication type depends only on the model: type 6, listed as the
                        // hub in GetTerminalModels, gets 4, and every other type gets 2.
                        if (settings.DeviceType == 6)
                        {
                            //Hub
                            tcBonoDb.eCommuType = 4;
                        }
                        else
                        {
                            tcBonoDb.eCommuType = 2;
                        }

                        // The row is attached through the device's collection rather than by
                        // setting refDevice directly.
                        device.tblDEVICE_TCBONO.Add(tcBonoDb);
                    }

                    tcBonoDb.Ip = settings.Ip;
                    tcBonoDb.Port = settings.Port;
                }


                // Line number 1 is the only display line this method reads or writes.
                displayLine = device.tblDEVICE_DISPLAYLINE.SingleOrDefault(x => x.refDevice == device.Id && x.LineNo == 1);

                if (settings.DeviceType == 1 || settings.DeviceType == 2 || settings.DeviceType == 8 || settings.DeviceType == 10) //new Terminal 3 || mini Gen3 || Legacy Terminal 6
                {
                    
                    if (displayLine != null)
                    {
                        displayLine.TextLeft = settings.TerminalTextLeft;
                        displayLine.TextRight = settings.TerminalTextRight;
                    }
                    else
                    {
                        device.tblDEVICE_DISPLAYLINE.Add(
                            new tblDEVICE_DISPLAYLINE { LineNo = 1, refDevice = device.Id, TextLeft = settings.TerminalTextLeft, TextRight = settings.TerminalTextRight }
                        );
                    }
                }

                //Assignment of special project to terminal
                if (settings.SpecialModeOneProject > 0)
                {
                    // The links are replaced only when the first linked project differs from the
                    // request. For example, with project 7 linked, a request for 7 changes
                    // nothing, while a request for 9 removes all links and then adds project 9. If
                    // project 9 does not exist, the device is left with no project.
                    var project = device.tblPROJECT.FirstOrDefault();
                    if (project == null || (project != null && project.Id != settings.SpecialModeOneProject))
                    {
                        foreach (var p in device.tblPROJECT.ToList())
                        {
                            device.tblPROJECT.Remove(p);
                        }

                        // The project is looked up in the full table. An id with no row simply
                        // leaves the device unlinked, without raising an error.
                        var newProject = timecardDB.tblPROJECT.Where(p => p.Id == settings.SpecialModeOneProject).FirstOrDefault();

                        if (newProject != null)
                        {
                            // Terminal 3 Fremdsystem only allows project numbers with max 7 digits, higher numbers return buchungsfehler
                            if (settings.DeviceType == 4 || settings.DeviceType == 5)
                            {
                                // For types 4 and 5 the limit is seven digits: 9999999 passes,
                                // while 10000000 throws, and the outer catch reports code 12.
                                if (newProject.Number > 9999999)
                                    throw new InvalidDataException("Projectnumber > 9999999");
                            }

                            device.tblPROJECT.Add(newProject);
                        }
                    }
                }
                else
                {
                    // Zero or less, including the -1 from the blank template, removes every
                    // project link of the device.
                    foreach (var p in device.tblPROJECT.ToList())
                    {
                        device.tblPROJECT.Remove(p);
                    }
                }

                //Added for Generation 3 terminals, distribute commands
                try
                {
                    // Command code 0 is queued only for devices whose stored eType is 2. For an
                    // existing device this uses the database value, not settings.DeviceType.
                    int commandUpdateZukoDataZbba = 0;

                    if(device.eType == 2)
                    {
                        //Legacy Terminal 6 (DES), just update zuko
                        tblDEVICE_COMMAND commandZuKo = timecardDB.tblDEVICE_COMMAND.Where(t => t.refDevice == device.Id && t.Command == commandUpdateZukoDataZbba).FirstOrDefault();
                        if (commandZuKo != null)
                        {
                            // Any existing code-0 command for this device is marked deleted before
                            // the new one is added, so this path leaves at most one code-0 row per
                            // device.
                            timecardDB.Entry(commandZuKo).State = System.Data.Entity.EntityState.Deleted;
                        }

                        int command = commandUpdateZukoDataZbba;
                        // Validation keeps only the time of day three minutes ahead, with the date
                        // dropped: saving at 23:58 stores 00:01:00.
                        tblDEVICE_COMMAND deviceCommand = new tblDEVICE_COMMAND
                        {
                            refDevice = device.Id,
                            ExecuteTime = System.DateTime.Now,
                            Validation = System.DateTime.Now.AddMinutes(3).TimeOfDay,
                            Command = command,
                            Param_1 = null,
                            Param_2 = null,
                            Arguments = null
                        };
                        timecardDB.tblDEVICE_COMMAND.Add(deviceCommand);
                    }
                }
                catch (Exception ex)
                {
                    // A failure while queuing the command is only logged, and the rest of the save
                    // continues.
                    log.Debug(ex);
                }

                // Only the first AC settings row is updated; if none exists, one is created. The
                // short and byte casts wrap out-of-range values in the default unchecked context:
                // a relay value of 300 is stored as 44.
                var ac = device.tblDEVICE_AC_SETTINGS.FirstOrDefault();
                if (ac != null)
                {
                    ac.DoorSensorOpenTime = (short)settings.DoorOpenTime;

                    ac.Relais1 = (byte)settings.Relais1;
                    ac.Relais2 = (byte)settings.Relais2;

                    ac.VCCGND = settings.VCCGND;

                    ac.Relais2BlockingTime = settings.Relais2BlockingTime;

                    ac.Relais2OpenCase = settings.Relais2OpenCase;
                    ac.Relais2OpenDoor = settings.Relais2OpenDoor;

                    ac.AlarmOpenCase = settings.AlarmOpenCase;
                    ac.AlarmOpenDoor = settings.AlarmOpenDoor;
                }
                else
                {
                    // The new row gets refDevice from device.Id. For a device created in this
                    // request, that key was assigned by the earlier save.
                    tblDEVICE_AC_SETTINGS newAc = new tblDEVICE_AC_SETTINGS();
                    newAc.refDevice = device.Id;
                    newAc.DoorSensorOpenTime = (short)settings.DoorOpenTime;

                    newAc.Relais1 = (byte)settings.Relais1;
                    newAc.Relais2 = (byte)settings.Relais2;

                    newAc.VCCGND = settings.VCCGND;

                    newAc.Relais2BlockingTime = settings.Relais2BlockingTime;

                    newAc.Relais2OpenCase = settings.Relais2OpenCase;
                    newAc.Relais2OpenDoor = settings.Relais2OpenDoor;

                    newAc.AlarmOpenCase = settings.AlarmOpenCase;
                    newAc.AlarmOpenDoor = settings.AlarmOpenDoor;

                    device.tblDEVICE_AC_SETTINGS.Add(newAc);
                }


                // All group links are removed and then rebuilt from the two request arrays. A null
                // array contributes nothing, so sending both as null clears every restriction.
                var dpStdGrps = device.tblGROUP.ToList();
                foreach (var grp in dpStdGrps)
                {
                    device.tblGROUP.Remove(grp);
                }
                if (settings.RestrictedDepartments != null)
                {
                    // Departments and groups are both stored as links to tblGROUP rows.
                    // GetDeviceSettings splits them back apart by each group's Department flag.
                    // Ids with no matching row are skipped.
                    foreach (int groupId in settings.RestrictedDepartments)
                    {
                        var newGrp = timecardDB.tblGROUP.Where(t => t.Id == groupId).FirstOrDefault();

                        if (newGrp != null)
                            device.tblGROUP.Add(newGrp);
                    }
                }

                if (settings.RestrictedGroups != null)
                {
                    foreach (int groupId in settings.RestrictedGroups)
                    {
                        var newGrp = timecardDB.tblGROUP.Where(t => t.Id == groupId).FirstOrDefault();

                        if (newGrp != null)
                            device.tblGROUP.Add(newGrp);
                    }
                }

                // Type 10 uses the licensing row with the lowest Id, creating one if none exists.
                // The flag can only go from false to true here; ResetTerminal3 is what sets it
                // back to false.
                if(settings.DeviceType == 10)
                {
                    var lic = device.tblDEVICE_LICENSING.OrderBy(l => l.Id).FirstOrDefault();
                    if (lic == null)
                    {
                        lic = new tblDEVICE_LICENSING();
                        device.tblDEVICE_LICENSING.Add(lic);
                    }

                    if(!lic.Licensed)
                        lic.Licensed = settings.licActivated;
                }

                // This one save commits every change staged above. The device Id is then copied
                // into the result, so callers also learn the key of a newly created device.
                DbHelper.SaveChanges(this.timecardDB, result, "Fehler beim Einfügen oder Ändern des Terminals");
                result.Id = device.Id;
            }
            catch (Exception e)
            {
                // Any exception from the steps above ends here with code 12 and a generic text.
                // The exception itself is not logged.
                result.Code = 12;
                result.Text = "Beim Speichern der Terminaleinstellungen ist ein Fehler aufgetreten.";

                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Deletes every tblDEVICE_COMMAND row with this refDevice, whatever its state, and sets
        /// the PIN on the device's tblDEVICE_TSERVER row. Both changes are committed by one save.
        /// If there is no TSERVER row, the PIN assignment throws and nothing is saved.
        /// </summary>
        [HttpGet()]
        [TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.Availabilities,
            Operations = Brabenia.TimeCard.WebServer.Security.Operation.Change)]
        public void SavePin(int terminalID, string terminalPIN)
        {
            // Delete all not yet executed commands for this device
            var deviceCommands = timecardDB.tblDEVICE_COMMAND.Where(t => t.refDevice == terminalID).ToList();

            foreach (var deviceCommand in deviceCommands)
            {
                timecardDB.Entry(deviceCommand).State = System.Data.Entity.EntityState.Deleted;
            }
            // SingleOrDefault throws if the device has more than one TSERVER row.
            var device = timecardDB.tblDEVICE_TSERVER.Where(x => x.refDevice == terminalID).SingleOrDefault();
            device.PIN = terminalPIN;

            // The deletions and the PIN change are committed together by this single call.
            timecardDB.SaveChangesWithoutNotify();
        }

        /// <summary>
        /// Removes the device with specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        [HttpGet()]
        [TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.Availabilities, Operations = Brabenia.TimeCard.WebServer.Security.Operation.Delete)]
        public ActionResult DeleteDevice(int key)
        {
            // Find looks the device up by primary key. A key with no row returns code 1 without
            // touching the database.
            ErrorResultView resultView = new ErrorResultView { Code = 0, Text = "Das ausgewählte Terminal wurde gelöscht." };

            tblDEVICE device = timecardDB.tblDEVICE.Find(key);
            if (device == null)
            {
                resultView.Code = 1;
                resultView.Text = "Zu löschendes Terminal existiert nicht mehr.";
            }
            else
            {
                // Marking the entity Deleted and saving removes the tblDEVICE row.
                timecardDB.Entry(device).State = System.Data.Entity.EntityState.Deleted;
                DbHelper.SaveChanges(this.timecardDB, resultView, "Fehler beim Löschen des Terminals");
            }
            return Content(JsonConvert.SerializeObject(resultView), "application/json");
        }

        /// <summary>
        /// Gets the device info.
        /// </summary>
        private DeviceSettingsView GetDeviceInfo(int? key)
        {
            // A null key becomes 0, which GetDeviceSettings treats as "no device".
            DeviceSettingsView model = GetDeviceSettings(key.GetValueOrDefault(0));
            return model;
        }

        /// <summary>
        /// Builds the settings view for one device from tblDEVICE and its related tables. An id
        /// with no row returns null. The TSERVER, TCBONO and display-line tables are loaded in
        /// full, and the per-device match is done in memory.
        /// </summary>
        private DeviceSettingsView GetDeviceSettings(int key)
        {
            // Each ToList loads every row of its table. The SingleOrDefault calls below then throw
            // if one device has two rows in any of these tables, and GetDeviceDetails does not
            // catch that.
            List<tblDEVICE_TSERVER> tservers = timecardDB.tblDEVICE_TSERVER.ToList();
            List<tblDEVICE_TCBONO> tbonos = timecardDB.tblDEVICE_TCBONO.ToList();
            List<tblDEVICE_DISPLAYLINE> displayLines = timecardDB.tblDEVICE_DISPLAYLINE.ToList();

            DeviceSettingsView returnValue = new DeviceSettingsView();
            tblDEVICE device = null;

            // GetDeviceDetails calls this method only with positive ids, so the key-0 path is not
            // reached from there.
            if (key != 0)
            {
                device = timecardDB.tblDEVICE.Where(d => d.Id == key).FirstOrDefault();
                if (device == null)
                {
                    return null;
                }

                returnValue.Device = (device != null) ? new Device(device) : null;
                // The first linked project becomes SpecialModeOneProject, matching
                // SaveDeviceSettings, which keeps at most one link when it assigns a project.
                var specialProject = timecardDB.tblDEVICE.Where(d => d.Id == device.Id).FirstOrDefault().tblPROJECT.FirstOrDefault();
                if (specialProject != null)
                {
                    returnValue.SpecialModeOneProject = specialProject.Id;
                }

                tblDEVICE_TCBONO tbono = tbonos.SingleOrDefault(x => x.refDevice == device.Id);
                // Unlike the blank template in GetDeviceDetails, Bonobox and NewDevice stay null
                // when the device has no matching row. DisplayLine and ACSettings are always
                // objects.
                returnValue.Bonobox = (tbono != null) ? new BonoBox(tbono) : null;

                tblDEVICE_TSERVER tserver = tservers.SingleOrDefault(x => x.refDevice == device.Id);
                returnValue.NewDevice = (tserver != null) ? new Gen3Device(tserver) : null;
                returnValue.IsLogLevelDetailed = (tserver != null) ? tserver.IsLogLevelDetailed : false;

                var terminalTextLeft = displayLines.SingleOrDefault(x => x.refDevice == device.Id && x.LineNo == 1);

                returnValue.DisplayLine = (terminalTextLeft != null) ? new DisplayLine(terminalTextLeft) : new DisplayLine();

                var ac = timecardDB.tblDEVICE_AC_SETTINGS.Where(x => x.refDevice == device.Id).FirstOrDefault();
                if (ac != null)
                {
                    returnValue.ACSettings = new ACSettings(ac);
                }
                else
                {
                    returnValue.ACSettings = new ACSettings();
                }

                var depDpGrps = new List<int>();
                var groDpGrps = new List<int>();
                // Linked groups are split by their Department flag into the two arrays that
                // SaveDeviceSettings merges back into one collection.
                foreach (var grp in device.tblGROUP.ToList())
                {
                    if (grp.Department)
                        depDpGrps.Add(grp.Id);
                    else
                        groDpGrps.Add(grp.Id);
                }

                returnValue.RestrictedGroups = groDpGrps.ToArray();
                returnValue.RestrictedDepartments = depDpGrps.ToArray();
            }

            //Get image for terminal to displya in client
            try
            {
                // The device's eType is matched against the full model list. An unknown eType
                // leaves ImagePath and DeviceTypeName unset. Exceptions in this step are only
                // logged.
                TerminalItem findTerminal = this.GetTerminalModels(false).Where(d => d.ID == device.eType).FirstOrDefault();
                if (findTerminal != null)
                {
                    returnValue.ImagePath = findTerminal.ImageSrc;
                    returnValue.DeviceTypeName = findTerminal.Name;
                }
            }
            catch (Exception ex)
            {
                log.Debug(JsonConvert.SerializeObject(ex));
            }
            
            //For legacy Terminal 6 with own Licencing, get frez licenses
            if (device.eType == 10)
            {
                try
                {
                    ObjectParameter licCount = new ObjectParameter("count", typeof(int));
                    TIMECARDEntities tCExt = (TIMECARDEntities)this.timecardDB;
                    tCExt.uspGetFreeLics("TerminalApp", licCount);

                    returnValue.freelics = (int)licCount.Value;
                }
                catch (Exception ex)
                {
                    // If the stored procedure call fails, the view reports zero free licences
                    // instead of failing the request.
                    returnValue.freelics = 0;
                    log.Debug(JsonConvert.SerializeObject(ex));
                }

                try
                {
                    var lic = device.tblDEVICE_LICENSING.OrderBy(l => l.Id).FirstOrDefault();
                    if (lic != null)
                    {
                        returnValue.licActivated = lic.Licensed;
                    }
                }
                catch (Exception ex)
                {
                    log.Debug(JsonConvert.SerializeObject(ex));
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Returns the devices attached to a parent device, as built by DeviceView.GetSubDevices.
        /// Any exception is swallowed, and the response is then an empty JSON array.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.Availabilities,
            Operations = Brabenia.TimeCard.WebServer.Security.Operation.Read)]
        public ActionResult GetSubDevices(int parentDeviceId, DataSourceLoadOptions loadOptions)
        {
            List<DeviceView> subDevices = new List<DeviceView>();

            try
            {
                subDevices = DeviceView.GetSubDevices(parentDeviceId, this.timecardDB);
            }
            catch (Exception e)
            {
            }

            return Content(JsonConvert.SerializeObject(subDevices), "application/json");
        }

        [HttpPost()]
        [TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.Availabilities,
            Operations = Brabenia.TimeCard.WebServer.Security.Operation.Delete)]
        public ActionResult DeleteSubDevice(int parentDeviceId, int childDeviceId)
        {
            // Codes: 0 when the child device is removed, 2 when no link row matches the pair, 3
            // when the link has no device (the success text is kept), and 1 when an exception
            // occurs, which is also logged.
            var result = new ErrorResultView { Code = 0, Text = "Das mit dem Hub verbunde Gerät wurde gelöscht." };

            try
            {
                tblSUBDEVICE subDevice = timecardDB.tblSUBDEVICE.Where(sd => sd.refHostDevice == parentDeviceId && sd.refDevice == childDeviceId).FirstOrDefault();

                if (subDevice != null)
                {
                    // The child's tblDEVICE row itself is removed, not only the tblSUBDEVICE link.
                    tblDEVICE delDevice = subDevice.tblDEVICE;
                    if (delDevice != null)
                        this.timecardDB.tblDEVICE.Remove(delDevice);
                    else
                        result.Code = 3;

                    // This save also runs in the code-3 case, where nothing was removed.
                    this.timecardDB.SaveChangesWithoutNotify();
                }
                else
                {
                    result.Code = 2;
                    result.Text = "Das mit dem Hub verbunde Gerät konnte nicht gefunden werden.";
                }
            }
            catch (Exception e)
            {
                log.Fatal("Fehler beim Löschen des mit dem Hub verbundenen Geräts.", e);
                result.Code = 1;
                result.Text = "Fehler beim Löschen des mit dem Hub verbundenen Geräts.";
            }

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Performs its own permission check instead of using the filter attribute. Read access to
        /// either Availabilities or WhatIfMode is enough. Without either, it throws a plain
        /// Exception carrying the German message. The load options are not applied to the list.
        /// </summary>
        public ActionResult GetDevices(DataSourceLoadOptions loadOptions)
        {
            var webClient = (Session["Webclient"] as Webclient);
            if (!webClient.IsFunctionAllowed(Brabenia.TimeCard.WebServer.Security.Function.Availabilities,
                            Brabenia.TimeCard.WebServer.Security.Operation.Read)
                && !webClient.IsFunctionAllowed(Brabenia.TimeCard.WebServer.Security.Function.WhatIfMode,
                            Brabenia.TimeCard.WebServer.Security.Operation.Read))
            {
                throw new Exception("Sie sind nicht berechtigt diese Seite aufzurufen, bitte wenden Sie sich an den Systemadministrator. Benötiges Recht:  Terminalverwaltung Lesen");
            }

            var models = DeviceView.GetDevices(this.timecardDB);

            return Content(JsonConvert.SerializeObject(models), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.Availabilities,
            Operations = Brabenia.TimeCard.WebServer.Security.Operation.Read)]
        public ActionResult GetBookingDevices(DataSourceLoadOptions loadOptions)
        {
            var models = DeviceView.GetDevices(this.timecardDB);
            // Keeps only device types 1, 8, 2, 5 and 10 from the full device list.
            return Content(JsonConvert.SerializeObject(models.Where(t => t.DeviceType == 1 ||t.DeviceType == 8|| t.DeviceType == 2 || t.DeviceType == 5 || t.DeviceType == 10)), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.Availabilities,
            Operations = Brabenia.TimeCard.WebServer.Security.Operation.Insert)]
        public ActionResult ImportZuKoKey()
        {
            // Only prepares the ZuKo key import page; the upload itself goes to ImportKey.
            ViewBag.PageName = "ZuKo - Schlüssel";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            return View();
        }

        [TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.Availabilities,
            Operations = Brabenia.TimeCard.WebServer.Security.Operation.Insert)]
        [HttpPost()]
        public ActionResult ImportKey()
        {
            // Only the HTTP status reaches the client: 200 on success, and 500 for any exception,
            // including a request with no "file" part. The result object is filled in but never
            // sent.
            var result = new ErrorResultView { Code = 0, Text = "Der ZuKo-Schlüssel wurde erfolgreich importiert." };

            try
            {
                var file = Request.Files["file"];
                var stream = file.InputStream;

                // The file name picks the format. Contains is case-sensitive, so "keys_zuko10.xml"
                // is read as XML, while "ZUKO10.xml" falls through to the line-based import.
                if (file.FileName.Contains("zuko10"))
                {
                    this.ImportTC10Key(stream);
                }
                else
                    this.ImportTC6Key(stream);
                
            }
            catch (Exception e)
            {
                result.Code = 10;
                result.Text = "Fehler beim Importieren des ZuKo-Schlüssels: " + e.Message;
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.InternalServerError);
            }
            return new HttpStatusCodeResult(System.Net.HttpStatusCode.OK);
        }


        /// <summary>
        /// Reads the whole upload as text and stores it unchanged as the private key setting. It
        /// then parses that text as RSA key XML and stores the public-only XML (ToXmlString(false))
        /// as the public key setting.
        /// </summary>
        private void ImportTC10Key(Stream s)
        {
            var reader = new StreamReader(s);
            string inputString = reader.ReadToEnd();
            reader.Close();

            // This context comes from the session's Webclient rather than timecardDB, and the
            // using block disposes it after the save.
            using (var ctx = ((Session["Webclient"] as Webclient).CreateAgentCtx()))
            {
                //New Gen3 terminals understand xml format
                tblSETTINGS.InsertOrCreate(tblSETTINGS.TIMECARD_ZUKO_PRIVATE, inputString, ctx);
                using (var zukoRSA = new System.Security.Cryptography.RSACryptoServiceProvider())
                {
                    // FromXmlString throws on text that is not valid RSA key XML. The exception
                    // then propagates to ImportKey before SaveChangesWithoutNotify is reached.
                    zukoRSA.FromXmlString(inputString);
                    tblSETTINGS.InsertOrCreate(tblSETTINGS.TIMECARD_ZUKO_PUBLIC, zukoRSA.ToXmlString(false), ctx);
                }
           
                ctx.SaveChangesWithoutNotify();
            }
        }

        /// <summary>
        /// Reads a line-based key file. From each line it keeps the text after the last '=', then
        /// concatenates the values at zero-based positions 1, 2, 4 and 5 as hex and decodes them
        /// into the RSA key. The file needs at least six lines; fewer make the indexing throw, and
        /// ImportKey answers 500.
        /// </summary>
        private void ImportTC6Key(Stream s)
        {
            List<string> keyPelations = new List<string>();
            var reader = new StreamReader(s);
            var line = "";
            while ((line = reader.ReadLine()) != null)
            {
                // When a line has no '=', LastIndexOf returns -1, so the start index 0 keeps the
                // whole line. For example, "X=ab12" yields "ab12".
                keyPelations.Add(line.Substring(line.LastIndexOf('=') + 1));
            }
            reader.Close();

            string kid = keyPelations[3];
            // The order 1, 2, 4, 5 defines the byte sequence passed to the decoder, so the parts
            // must not be reordered. Positions 0 and 3 are not part of this string.
            string orderedString = keyPelations[1] + keyPelations[2] + keyPelations[4] + keyPelations[5];
            var kid_bytes = StringToByteArray(kid);
            //Public could be ignored
            var orderedS_bytes = StringToByteArray(orderedString);

            bool updated = false;

            using (var ctx = ((Session["Webclient"] as Webclient).CreateAgentCtx()))
            {
                // The decoded RSA object supplies both the complete XML, with private parameters,
                // and the public-only XML. Both are written below.
                using (var zukoRSA = TcBono.RSAKeyUtils.DecodeRSAPkcs8(orderedS_bytes, null))
                {
                    string privateKey = zukoRSA.ToCompleteXmlString();
                    string publicKey = zukoRSA.ToXmlString(false);

                    // Each setting is updated if present and inserted otherwise. updated becomes
                    // true on both paths, so the final save always runs once the decoding has
                    // succeeded.
                    tblSETTINGS item = ctx.tblSETTINGS.SingleOrDefault(x => x.Key == "timecard.zuko.privatekey");
                    if (item == null)
                    {
                        var setting = new tblSETTINGS { Key = "timecard.zuko.privatekey", StringValue = privateKey };
                        ctx.tblSETTINGS.Add(setting);
                        updated = true;
                    }
                    else
                    {
                        updated = true;
                        item.StringValue = privateKey;
                    }

                    item = ctx.tblSETTINGS.SingleOrDefault(x => x.Key == "timecard.zuko.publickey");
                    if (item == null)
                    {
                        var setting = new tblSETTINGS { Key = "timecard.zuko.publickey", StringValue = publicKey };
                        ctx.tblSETTINGS.Add(setting);
                        updated = true;
                    }
                    else
                    {
                        updated = true;
                        item.StringValue = publicKey;
                    }

                    if (updated)
                        ctx.SaveChangesWithoutNotify();
                }
            }
        }

        /// <summary>
        /// Sends the stored private key XML as a download named ZuKoExport.xml. If the setting is
        /// missing, it returns a JSON result with code 1 instead.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.Availabilities,
            Operations = Brabenia.TimeCard.WebServer.Security.Operation.Read)]
        [HttpPost()]
        public ActionResult Export()
        {
            var result = new ErrorResultView { Code = 0, Text = "Der ZuKo-Schlüssel wurde exportiert." };
            using (var ctx = ((Session["Webclient"] as Webclient).CreateAgentCtx()))
            {
                tblSETTINGS item = ctx.tblSETTINGS.SingleOrDefault(x => x.Key == "timecard.zuko.privatekey");
                if (item == null)
                {
                    result.Code = 1;
                    result.Text = "Kein ZuKo Schlüssel vorhanden";
                }
                else
                {
                    string n = "ZuKoExport.xml";
                    var filecontent = new byte[] { };
                    // The file content is the stored XML string encoded as UTF-8, with no other
                    // wrapping.
                    filecontent = System.Text.Encoding.UTF8.GetBytes(item.StringValue);

                    return File(filecontent, "application/octet-stream", n);
                }

                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
        }

        /// <summary>
        /// Decodes a hex string two digits at a time into bytes. Null, empty or odd-length input
        /// returns null. Non-hex digits make Convert.ToInt32 throw a FormatException.
        /// </summary>
        private static byte[] StringToByteArray(String str)
        {
            if (str == null || str.Length % 2 != 0 || str.Length == 0)
                return null;
            str = str.Trim();

            byte[] ret = new byte[str.Length / 2];
            int counter = 0;
            for (int i = 0; i < str.Length; i = i + 2)
            {
                int n = Convert.ToInt32(str.Substring(i, 2), 16);

                // Values above 127 become their negative two's-complement equivalent so they fit
                // an sbyte. Casting that sbyte back to byte in the default unchecked context
                // restores the original value: "FF" becomes 255, then -1, then byte 255; "80"
                // becomes 128, then -128, then byte 128.
                if (n > 127)
                    n = -1 * (255 - n + 1);

                string nStr = n.ToString();
                ret[counter++] = (byte)Convert.ToSByte(nStr);
            }

            return ret;
        }

        /// <summary>
        /// Clears the Initialized flag on the device's TSERVER row, and for type 10 also its
        /// licensing flag. If the device was seen within its allowed interruption time and is
        /// active, it queues command code 9 with a one-minute validity. A missing device, TSERVER
        /// or licensing row, or a null LastOnlineTimeStamp, throws and returns code 14.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.Availabilities,
            Operations = Brabenia.TimeCard.WebServer.Security.Operation.Insert)]
        [HttpGet()]
        public ActionResult ResetTerminal3(DataSourceLoadOptions loadOptions, int deviceId)
        {
            var result = new ErrorResultView { Code = 0, Text = "Das ausgewählte Terminal wurde zurückgesetzt." };
            try
            {
                var device = timecardDB.tblDEVICE.Where(dev => dev.Id == deviceId).First();
                var deviceSrv = timecardDB.tblDEVICE_TSERVER.Where(dev => dev.refDevice == deviceId).First();
                deviceSrv.Initialized = false;

                if (device.eType == 10) //Reset licencing
                {
                    var devLic = timecardDB.tblDEVICE_LICENSING.Where(dev => dev.refDevice == deviceId).FirstOrDefault();
                    devLic.Licensed = false;
                }
                // For example, with MaxInterruptionTimeInSec 60, a device last online 40 seconds
                // ago gets the command, while one last online 90 seconds ago only has its flags
                // cleared.
                var secondsSinceLog = System.DateTime.Now - device.LastOnlineTimeStamp.Value;
                if (secondsSinceLog.TotalSeconds <= device.MaxInterruptionTimeInSec && device.Active)
                {                 
                    int commandReset = 9;
                    tblDEVICE_COMMAND command = null;
                    command = timecardDB.tblDEVICE_COMMAND.Where(t => t.refDevice == device.Id && t.Command == commandReset).FirstOrDefault();
                    if (command != null)
                    {
                        timecardDB.Entry(command).State = System.Data.Entity.EntityState.Deleted;
                    }
                    // This intermediate save commits the deletion of the old code-9 command and
                    // the cleared flags before the new command is added.
                    DbHelper.SaveChanges(this.timecardDB, result, "Fehler beim Löschen der alten Befehle.");

                    tblDEVICE_COMMAND newDeviceCommand = new tblDEVICE_COMMAND
                    {
                        refDevice = device.Id,
                        ExecuteTime = System.DateTime.Now,
                        Validation = System.DateTime.Now.AddMinutes(1).TimeOfDay,
                        Command = commandReset,
                        Param_1 = null,
                        Param_2 = null,
                        Arguments = null
                    };
                    timecardDB.tblDEVICE_COMMAND.Add(newDeviceCommand);
                }

                // The new command and any remaining changes are saved here.
                // SaveChangesWithoutNotify then runs as a second save in the same request.
                DbHelper.SaveChanges(this.timecardDB, result, "Fehler beim Eintragen der Protokollanforderungen");
                this.timecardDB.SaveChangesWithoutNotify();
            }
            catch (Exception ex)
            {
                result.Code = 14;
                result.Text = "Beim Zurücksetzen ist ein Fehler aufgetreten.";
            }

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.Availabilities,
            Operations = Brabenia.TimeCard.WebServer.Security.Operation.Insert)]
        [HttpGet()]
        public ActionResult GetLogfiles(int deviceId)
        {
            // Queues command code 5 for the device with a three-minute validity, replacing any
            // pending code-5 command. The TSERVER row is not used further, but First() makes the
            // request fail with code 14 when that row is missing.
            var result = new ErrorResultView { Code = 0, Text = "Protokolldateien wurden angefordert." };
            try
            {
                var device = timecardDB.tblDEVICE.Where(dev => dev.Id == deviceId).First();
                var deviceSrv = timecardDB.tblDEVICE_TSERVER.Where(dev => dev.refDevice == deviceId).First();

                // Send log request
                int commandStartLog = 5;

                tblDEVICE_COMMAND command = null;
                command = timecardDB.tblDEVICE_COMMAND.Where(t => t.refDevice == device.Id && t.Command == commandStartLog).FirstOrDefault();
                if (command != null)
                {
                    timecardDB.Entry(command).State = System.Data.Entity.EntityState.Deleted;
                }
                // The old command is deleted and saved first, so the table never holds two code-5
                // rows for this device from this action.
                DbHelper.SaveChanges(this.timecardDB, result, "Fehler beim Löschen der alten Befehle.");

                tblDEVICE_COMMAND newDeviceCommand = new tblDEVICE_COMMAND {
                    refDevice = device.Id,
                    ExecuteTime = System.DateTime.Now,
                    Validation = System.DateTime.Now.AddMinutes(3).TimeOfDay,
                    Command = commandStartLog,
                    Param_1 = null,
                    Param_2 = null,
                    Arguments = null
                };
                timecardDB.tblDEVICE_COMMAND.Add(newDeviceCommand);

                DbHelper.SaveChanges(this.timecardDB, result, "Fehler beim Eintragen der Protokollanforderungen");

            }
            catch (Exception ex)
            {
                log.Fatal(ex);
                result.Code = 14;
                result.Text = "Beim Anfordern der Protokolldateien ist ein Fehler aufgetreten.";
            }

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.Availabilities,
            Operations = Brabenia.TimeCard.WebServer.Security.Operation.Insert)]
        [HttpGet()]
        public ActionResult CreateZuKoKey()
        {
            // Any failure while generating or storing the key pair is reported as code 15 without
            // details.
            var result = new ErrorResultView { Code = 0, Text = "Ein neuer ZuKo Schlüssel wurde erstellt." };
            try
            {
                this.GenZuKoKey();
            }
            catch (Exception ex)
            {
                result.Code = 15;
                result.Text = "Beim Erstellen des ZuKo Schlüssels ist ein Fehler aufgetreten.";
            }

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Creates a fresh 2048-bit RSA key and stores its private XML (ToXmlString(true)) and
        /// public-only XML through tblSETTINGS.InsertOrCreate under the private and public key
        /// settings. Both are then committed with one save on a context from the session's
        /// Webclient.
        /// </summary>
        private void GenZuKoKey()
        {
            using (var ctx = ((Session["Webclient"] as Webclient).CreateAgentCtx()))
            {
                using (System.Security.Cryptography.RSACryptoServiceProvider zukoRSA = new System.Security.Cryptography.RSACryptoServiceProvider(2048))
                {
                    string privKeyXml = zukoRSA.ToXmlString(true);

                    tblSETTINGS.InsertOrCreate(tblSETTINGS.TIMECARD_ZUKO_PRIVATE, privKeyXml, ctx);
                    tblSETTINGS.InsertOrCreate(tblSETTINGS.TIMECARD_ZUKO_PUBLIC, zukoRSA.ToXmlString(false), ctx);

                    ctx.SaveChangesWithoutNotify();
                }
            }
        }
    }
}
