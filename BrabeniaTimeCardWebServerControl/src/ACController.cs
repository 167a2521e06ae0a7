/*
 * Serves the web pages and JSON endpoints for managing access control: entrances, the devices
 * attached to them, time windows (open times and alarm times), access groups, permission groups
 * and the profiles that link person groups to them. Each page action fills ViewBag with a title,
 * the current person's name and insert/update/delete flags from the session's Webclient object,
 * then renders a view. The GET endpoints read from the shared timecardDB context, shape rows into
 * view models and return JSON through DevExtreme's DataSourceLoader.Load, which applies the grid's
 * loadOptions in memory. Each create-or-update endpoint calls Find on the submitted id, adds a new
 * entity when none is found, validates, syncs many-to-many collections and saves through
 * DbHelper.SaveChanges. UpdateACProfile runs inside one transaction and creates hidden groups
 * under placeholder names, which it renames to "GZ_" plus their database id once a save has
 * assigned the ids.
 */
namespace Brabenia.TimeCard.WebServer.Controllers
{
    using DevExtreme.AspNet.Data;
    using DevExtreme.AspNet.Mvc;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Web;
    using System.Web.Mvc;
    using Brabenia.TimeCard.EntityFramework;
    using Brabenia.TimeCard.WebServer.Data.Models;
    using Brabenia.TimeCard.WebServer.Filter;
    using Brabenia.TimeCard.WebServer.Models;
    using Brabenia.TimeCard.WebServer.Security;

    /// <summary>
    /// Used for access control management
    /// </summary>
    [BrabeniaAuthorize]
    [SuppressMessage("StyleCop.CSharp.SpacingRules", "SA1027:Use tabs correctly", Justification = "Reviewed.")]
    public partial class ACController : TcDbController
    {
        // display page with devices as inputs for access control
        /// <summary>
        /// Returns the view with access controll options
        /// </summary>
        /// <returns>Returns the view.</returns>
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult ACAccess()
        {
            // The title reads "Eingänge" (entrances). The person name is looked up through
            // DbHelper using the same context that every other action in this controller uses.
            ViewBag.PageName = "Eingänge";
            ViewBag.Name = DbHelper.GetCurrentPersonName(this.timecardDB);

            // The Webclient has to be in the session under "Webclient". If the entry is missing or
            // has another type, `as` returns null and the next call throws NullReferenceException.
            var webClient = this.HttpContext.Session["Webclient"] as Webclient;
            // Both insert and update check the Modify right, so a user with Modify gets both
            // flags. Delete needs the separate Delete right. The same three flags are set in the
            // same way by each page action below.
            ViewBag.IsInsertAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Modify);
            ViewBag.IsUpdateAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Modify);
            ViewBag.IsDeleteAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Delete);

            ViewBag.Id = 1;

            var devices = new List<DeviceListView>();
            TIMECARDEntities entities = this.timecardDB as TIMECARDEntities;
            // Only the five listed interface types are offered, and devices of any other type
            // never appear. The query is deferred and runs, ordered by name, when the foreach
            // enumerates it.
            var tblDevices = entities.tblDEVICE.Where(t =>
                            t.eType == (int)eINTERFACE.eVirtual ||
                            t.eType == (int)eINTERFACE.eSerial ||
                            t.eType == (int)eINTERFACE.eTCP ||
                            t.eType == (int)eINTERFACE.eTCPMASTER ||
                            t.eType == (int)eINTERFACE.eEventManaged).OrderBy(t => t.Name);
            
            foreach (var terminal in tblDevices)
            {
                var currentDevice = new DeviceListView()
                {
                    Id = terminal.Id,
                    Name = terminal.Name,
                    HasOpentime = false,
                };

                // An event-managed device is listed only if at least one tblSUBDEVICE row
                // references it. Devices of the other four types are always listed.
                if (terminal.eType == (int)eINTERFACE.eEventManaged)
                {
                    var subterminals = entities.tblSUBDEVICE.Where(t => t.refDevice == terminal.Id);
                    if (subterminals.Any())
                    { 
                        int version;
                        // TryParse leaves version at 0 when the string is null or not an integer.
                        // For example, "3" or "4" gives HasOpentime true, while "2", "abc" or null
                        // gives false.
                        int.TryParse(terminal.Version, out version);
                        currentDevice.HasOpentime = version >= 3;
                        devices.Add(currentDevice);
				}
                }
                else
                {
                    devices.Add(currentDevice);
                }
            }

            // The filtered device list is the view's model.
            return View(devices);
        }

        // display page with access groups
        /// <summary>
        /// Returns the view with the access group options
        /// </summary>
        /// <returns>Returns the view.</returns>
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult ACAccessGroup()
        {
            // Same permission-flag pattern as ACAccess, titled "Eingangsgruppen" (entrance
            // groups), with no model.
            ViewBag.PageName = "Eingangsgruppen";
            ViewBag.Name = DbHelper.GetCurrentPersonName(this.timecardDB);

            var webClient = this.HttpContext.Session["Webclient"] as Webclient;
            ViewBag.IsInsertAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Modify);
            ViewBag.IsUpdateAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Modify);
            ViewBag.IsDeleteAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Delete);

            return View();
        }

        // display page with permission rights
        /// <summary>
        /// Returns the view with permissions
        /// </summary>
        /// <returns>Returns the view.</returns>
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult ACPermission()
        {
            ViewBag.PageName = "Berechtigungen";
            ViewBag.Name = DbHelper.GetCurrentPersonName(this.timecardDB);
            // Holds the default holiday profile from DbHelper so the page has it at hand;
            // ACBlockingTimes sets the same value.
            ViewBag.DefaultHolidayProfile = DbHelper.GetDefaultHolidayProfile(this.timecardDB as TIMECARDEntities);

            var webClient = this.HttpContext.Session["Webclient"] as Webclient;
            ViewBag.IsInsertAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Modify);
            ViewBag.IsUpdateAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Modify);
            ViewBag.IsDeleteAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Delete);

            return View();
        }

        // display page with blocking times
        /// <summary>
        /// Returns the view with blocking times
        /// </summary>
        /// <returns>Returns the view.</returns>
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult ACBlockingTimes()
        {
            // Title "Alarmzeiten" (alarm times). Alarm times are stored in tblAC_PERMISSION with
            // the AlarmTime interval type and are listed by GetBlockingTimes.
            ViewBag.PageName = "Alarmzeiten";
            ViewBag.Name = DbHelper.GetCurrentPersonName(this.timecardDB);
            ViewBag.DefaultHolidayProfile = DbHelper.GetDefaultHolidayProfile(this.timecardDB as TIMECARDEntities);

            var webClient = this.HttpContext.Session["Webclient"] as Webclient;
            ViewBag.IsInsertAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Modify);
            ViewBag.IsUpdateAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Modify);
            ViewBag.IsDeleteAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Delete);

            return View();
        }

        // display page with permission groups
        /// <summary>
        /// Returns the view with the permission group options
        /// </summary>
        /// <returns>Returns the view.</returns>
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult ACPermissionGroup(int? id)
        {
            ViewBag.PageName = "Berechtigungsgruppen";
            ViewBag.Name = DbHelper.GetCurrentPersonName(this.timecardDB);

            var webClient = this.HttpContext.Session["Webclient"] as Webclient;
            ViewBag.IsInsertAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Modify);
            ViewBag.IsUpdateAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Modify);
            ViewBag.IsDeleteAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Delete);

            // When the URL carries an id, it is passed to the view. Otherwise -1 marks that no
            // group was preselected.
            if (id.HasValue)
            {
                ViewBag.Id = id.Value;
                }
            else 
            {
                ViewBag.Id = -1;
            }

            return View();
        }
        
        // display page with access profiles
        /// <summary>
        /// Returns the view with access management options
        /// </summary>
        /// <returns>Returns the view.</returns>
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult ACProfileAssistant(int? id)
        {
            ViewBag.PageName = "Zutrittslogik";
            ViewBag.Name = DbHelper.GetCurrentPersonName(this.timecardDB);

            var webClient = this.HttpContext.Session["Webclient"] as Webclient;
            ViewBag.IsInsertAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Modify);
            ViewBag.IsUpdateAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Modify);
            ViewBag.IsDeleteAllowed = webClient.IsFunctionAllowed(Function.AccessControl, Operation.Delete);

            var tblProfileName = (this.timecardDB as TIMECARDEntities).tblAC_PROFILENAME.AsNoTracking();
            var names2 = tblProfileName.Select(t => new { t.Id, t.Name }).ToList();

            // Same id handling as ACPermissionGroup: the optional id goes to ViewBag.Id, and -1
            // means none was given.
            if (id.HasValue)
            {
                ViewBag.Id = id.Value;
            }
            else
            {
                ViewBag.Id = -1;
            }

            return View();
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult GetACProfile(DataSourceLoadOptions loadOptions, int AccessId)
        {            
            // Lists every entrance as Id and Name, ordered by name. ToList materialises the rows
            // so that DataSourceLoader can filter, sort and page them in memory.
            var rs = timecardDB.tblAC_ACCESS.AsNoTracking().OrderBy(t => t.Name);
            var r = rs.Select(t => new { t.Id, t.Name }).ToList();
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(r, loadOptions)), "application/json");
        }

        // returns the available profiles
        /// <summary>
        /// Returns all available profiles
        /// </summary>
        /// <param name="loadOptions">Options for loading the datasource.</param>
        /// <returns>Returns all available profiles.</returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult GetACProfiles(DataSourceLoadOptions loadOptions)
        {
            // Every profile name, with its Description, ordered by name. The rows are loaded
            // untracked because they are only serialised.
            var acProfileNames = timecardDB.tblAC_PROFILENAME.AsNoTracking().OrderBy(t => t.Name);
            var acProfileNames2 = acProfileNames.Select(t => new { t.Id, t.Name, t.Description }).ToList();
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(acProfileNames2, loadOptions)), "application/json");
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Modify)]
        public ActionResult UpdateACProfile(ACProfileView profileDetails)
        {
            // Starts as success (Code 0). The text is replaced on the new and edit paths, and Code
            // becomes 10 when validation fails.
            var result = new ErrorResultView()
            {
                Code = 0,
                Text = "Die ausgewählte Zutrittslogik wurde geändert.",
            };

            // Several SaveChanges calls below run inside this one transaction. Leaving the using
            // block without reaching Commit, through the early return or an exception, disposes
            // the transaction, and EF6 then rolls back everything saved inside it.
            using (var scope = this.timecardDB.Database.BeginTransaction())
            {
                // An id of 0 or an unknown id returns null, which takes the insert path.
                var acProfile = this.timecardDB.tblAC_PROFILENAME.Find(profileDetails.Id);
                if (acProfile == null)
                {
                    acProfile = new tblAC_PROFILENAME();
                    this.timecardDB.tblAC_PROFILENAME.Add(acProfile);
                    // For a new profile, the row added here is also written by any of the
                    // SaveChanges calls further down, because SaveChanges persists everything
                    // pending in the context.
                    result.Text = "Die neue Zutrittslogik wurde hinzugefügt.";
                }
                else
                {
                    // delete profiles with same name
                    DeleteProfileWithName(acProfile, result);
                    // add current profile again
                    acProfile = new tblAC_PROFILENAME();
                    // An edit does not change the found row in place. The old profile is passed to
                    // DeleteProfileWithName together with result, and then a fresh
                    // tblAC_PROFILENAME row is added, so once saved the edited profile has a new
                    // Id. That new Id is the one reported in result.Id.
                    this.timecardDB.tblAC_PROFILENAME.Add(acProfile);
                    result.Text = "Die Zutrittslogik wurde geändert.";
                }

                // Name and description go onto whichever row is current, which is a newly added
                // row on both paths. This action does not check their lengths.
                acProfile.Name = profileDetails.Name;
                acProfile.Description = profileDetails.Description;

                tblGROUP personGroup = null;
                // Persons holds individual person ids. When any are given, they are wrapped in a
                // hidden group so that they can take part in the group-based profile rows built
                // below.
                if (profileDetails.Persons != null && profileDetails.Persons.Length > 0)
                {
                    // The database assigns the Id only on save, so the group starts with a
                    // placeholder name and is renamed to "GZ_" plus its Id near the end. Generated
                    // = true keeps it out of GetGroupsAndDepartments, which filters on !Generated.
                    personGroup = new tblGROUP()
                    {
                        Name = "GZ_tblGroup_HasToBeRenamed", // because we still need the id for the name
                       Description = "Generierte Zutrittsgruppe", // [De] Generierte Zutrittsgruppe [En] Generated Access Group
                        Active = true,
                        Department = false,
                        Level = 0,
                        Deleted = false,
                        Generated = true,
                    };
                    this.timecardDB.tblGROUP.Add(personGroup);

                    // generate person groups
                    this.GeneratePersonGroups(profileDetails.Persons, personGroup);

                    // we need no error check here because we have already checked the other inputs
                        try
                        {
                            // This save is what gives personGroup.Id a real value, which is later
                            // appended to PersonGroups. A failure is logged with log.Fatal and
                            // swallowed, and processing continues inside the transaction.
                            this.timecardDB.SaveChanges();
                        }
                    catch (Exception exc)
                        {
                            log.Fatal(JsonConvert.SerializeObject(exc));
                    }
                }

                tblAC_ACCESSGROUP accessGroup = null;
                // Accesses holds individual entrance ids. They get the same hidden-group
                // treatment, and GetACAccessGroups skips the result because it is marked
                // Generated.
                if (profileDetails.Accesses != null && profileDetails.Accesses.Length > 0)
                {
                    accessGroup = new tblAC_ACCESSGROUP()
                    {
                        Name = "GZ_tblACGROUP_HasToBeRenamed", // because we still need the id for the name
                        Description = "Generierte Zutrittsgruppe", // [De] Generierte Zutrittsgruppe [En] Generated Access Group
                        AccessType = "Default",
                        Generated = true,
                    };
                    this.timecardDB.tblAC_ACCESSGROUP.Add(accessGroup);

                    // generate access groups
                    this.GenerateAccessGroups(profileDetails.Accesses, accessGroup);

                    // we need no error check here because we have already checked the other inputs
                        try
                        {
                            // This save assigns accessGroup.Id, which is appended to AccessGroups
                            // below. Exceptions are logged and swallowed, as with the person
                            // group.
                            this.timecardDB.SaveChanges();
                        }
                    catch (Exception exc)
                        {
                            log.Fatal(JsonConvert.SerializeObject(exc));
                    }
                }

                tblAC_PERMISSIONGROUP permissionGroup = null;
                if (profileDetails.Permissions != null && profileDetails.Permissions.Length > 0)
                {
                    // The permission group follows the same pattern. Its placeholder name is the
                    // one the rename step below searches for.
                    permissionGroup = new tblAC_PERMISSIONGROUP()
                    {
                        Name = "GZ_tblPERMGROUP_HasToBeRenamed", // because we still need the id for the name
                        Description = "Generierte Zutrittsgruppe", // [De] Generierte Zutrittsgruppe [En] Generated Access Group
                        Generated = true,
                    };
                    this.timecardDB.tblAC_PERMISSIONGROUP.Add(permissionGroup);

                    // we need no error check here because we have already checked the other inputs
                    try
                    {
                        // The permission group is saved empty first so that it exists with an Id
                        // before the permissions are linked to it.
                        this.timecardDB.SaveChanges();
                    }
                    catch (Exception exc)
                    {
                        log.Fatal(JsonConvert.SerializeObject(exc));
                    }

                // generate permission groups
                this.GeneratePermissionGroups(profileDetails.Permissions, permissionGroup);

                    // we need no error check here because we have already checked the other inputs
                    try
                    {
                        // The second save writes the links that GeneratePermissionGroups added to
                        // the group's tblAC_PERMISSION collection.
                        this.timecardDB.SaveChanges();
                    }
                    catch (Exception exc)
                    {
                        log.Fatal(JsonConvert.SerializeObject(exc));
                }
                }

                // The generated group joins the groups the user picked. For example, PersonGroups
                // [4, 7] with a generated Id of 12 becomes [4, 7, 12]. A null list is first
                // replaced with an empty one, giving [12].
                if (personGroup != null)
                {
                    if (profileDetails.PersonGroups == null) profileDetails.PersonGroups = new int[0];
                    profileDetails.PersonGroups = profileDetails.PersonGroups.Concat(new int[] { personGroup.Id }).ToArray();
                }

                if (accessGroup != null)
                {
                    if (profileDetails.AccessGroups == null) profileDetails.AccessGroups = new int[0];
                    profileDetails.AccessGroups = profileDetails.AccessGroups.Concat(new int[] { accessGroup.Id }).ToArray();
                }

                if (permissionGroup != null)
                {
                    if (profileDetails.PermissionGroups == null) profileDetails.PermissionGroups = new int[0];
                    profileDetails.PermissionGroups = profileDetails.PermissionGroups.Concat(new int[] { permissionGroup.Id }).ToArray();
                }

            // if everything is okay, the inputs are not null
                if (profileDetails.AccessGroups != null && profileDetails.PermissionGroups != null && profileDetails.PersonGroups != null
                                                    && profileDetails.AccessGroups.Length > 0 && profileDetails.PermissionGroups.Length > 0 && profileDetails.PersonGroups.Length > 0)
                {
                // One ltblAC_PROFILE row is built for every combination of person group,
                // permission group and access group. For example, 2 person groups, 1 permission
                // group and 3 access groups give 6 rows, all pointing at acProfile.Id as it stands
                // here.
                foreach (var personGroupId in profileDetails.PersonGroups)
                {
                    foreach (var permissionGroupId in profileDetails.PermissionGroups)
                    {
                        foreach (var accessGroupId in profileDetails.AccessGroups)
                        {
                            var currentProfile = new ltblAC_PROFILE()
                                {
                                    refAcAccessGroup = accessGroupId,
                                    refAcPermissionGroup = permissionGroupId,
                                    refACProfileName = acProfile.Id,
                                    refGroup = personGroupId,
                                };
                                this.timecardDB.ltblAC_PROFILE.Add(currentProfile);
                            }
                        }
                    }
                }
                else
                {
                    // Reached when any of the three lists is still null or empty after the
                    // generated groups were appended. The early return skips Commit, so disposing
                    // the transaction rolls back the generated groups and profile changes that
                    // were saved above.
                    result.Text = "Es muss mindestens jeweils eine Person oder Personengruppe, ein Eingang oder Eingangsgruppe und eine Berechtigung oder Berechrechtigungsgruppe ausgewählt werden.";
                    result.Code = 10;
                    result.Id = profileDetails.Id;
                    return this.Content(JsonConvert.SerializeObject(result), "application/json");
                }

                // Saves the profile rows. DbHelper receives the result and the German error text
                // to use if saving fails.
                DbHelper.SaveChanges(this.timecardDB, result, "Fehler beim Einfügen oder Ändern des Zutrittprofils", true);

				// rename generated person and access groups and save it to database
                foreach (var group in (this.timecardDB as TIMECARDEntities).tblGROUP.Where(g => g.Name.Equals("GZ_tblGroup_HasToBeRenamed")).ToList())
						{
                    // The query matches every row still carrying the placeholder name, not only
                    // the group created in this request, and gives each one the name "GZ_"
                    // followed by its Id. For example, Id 57 becomes "GZ_57". The next two loops
                    // do the same for access and permission groups.
                    group.Name = "GZ_" + group.Id;
						}

                foreach (var group in (this.timecardDB as TIMECARDEntities).tblAC_ACCESSGROUP.Where(g => g.Name.Equals("GZ_tblACGROUP_HasToBeRenamed")).ToList())
                {
                    group.Name = "GZ_" + group.Id;
                }

                // Permission groups are renamed by the same rule, each using its own Id.
                foreach (var group in (this.timecardDB as TIMECARDEntities).tblAC_PERMISSIONGROUP.Where(g => g.Name.Equals("GZ_tblPERMGROUP_HasToBeRenamed")).ToList())
                {
                    group.Name = "GZ_" + group.Id;
                }

                // The renames are only changes to tracked entities until this second save writes
                // them, before the transaction is committed.
                DbHelper.SaveChanges(this.timecardDB, result, "Fehler beim Einfügen oder Ändern des Zutrittprofils", true);

                // transaction end
                scope.Commit();

                // Set after Commit. On the edit path this is the Id of the newly added profile
                // row, not the id the client sent.
                result.Id = acProfile.Id;
            }

            // return an answer to the client
            return this.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        // get the available profile names
        /// <summary>
        /// Returns all available profile names
        /// </summary>
        /// <param name="loadOptions">Options for loading the datasource.</param>
        /// <returns>Returns all available profile names.</returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult GetACProfileNames(DataSourceLoadOptions loadOptions)
        {
            // Same query as GetACProfiles but without Description, for name-only lookups.
            var rs = timecardDB.tblAC_PROFILENAME.AsNoTracking().OrderBy(t => t.Name);
            var r = rs.Select(t => new { t.Id, t.Name }).ToList();
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(r, loadOptions)), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult GetACPermissionGroups(DataSourceLoadOptions loadOptions)
        {
            var resultList = new List<ACPermissionGroupView>();

            // Groups flagged Generated, such as those created by UpdateACProfile, are left out of
            // this list.
            var dbList = timecardDB.tblAC_PERMISSIONGROUP.Where(t => !t.Generated);

            foreach (var permissionGroup in dbList)
            {
                string permissions = string.Empty;
                foreach (string permission in permissionGroup.tblAC_PERMISSION.Select(t => t.Name))
                {
                    // Each name is appended with ", ". Trim() then removes the trailing space and
                    // Trim(',') the trailing comma. For example, A and B give "A, B, ", then "A,
                    // B," and finally "A, B". A group with no permissions gives "".
                    permissions = permissions + permission + ", ";
                }

                var singlePermissionGroup = new ACPermissionGroupView
                {
                    Id = permissionGroup.Id,
                    Name = permissionGroup.Name,
                    Description = permissionGroup.Description,
                    Members = permissions.Trim().Trim(','),
                };

                resultList.Add(singlePermissionGroup);
            }

            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(resultList, loadOptions)), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult GetACPersons(DataSourceLoadOptions loadOptions)
        {
            var result = new List<PersonView>();

            // get persons who are already in person groups from access types we want to find
            var ac_persons = this.timecardDB.tblAC_PERSON.Select(p => p.refPerson).ToList();

            var tblPerson = this.timecardDB.tblPERSON.AsNoTracking().OrderBy(t => t.Surname).ThenBy(t => t.Firstname);
            foreach (var person in tblPerson)
            {
                // Only persons whose id appears in tblAC_PERSON are returned. The check is a
                // linear search of the in-memory id list for each person.
                if (ac_persons.Contains(person.Id))
                {
                string department;
                // Looks up the department valid today and returns it through the out parameter.
                DbHelper.GetDepartment(this.timecardDB, person.Id, DateTime.Today, out department);

                var p = new PersonView
                {
                    Id = person.Id,
                    PersonNo = person.PersonalNo ?? 0,
                    PersonNoString = DbHelper.GetPersonalNoString(this.timecardDB, person.Id),
                    Firstname = person.Firstname,
                    Lastname = person.Surname,
                    Name = person.Surname + ", " + person.Firstname,
                    Department = department,
                    State = 0,
                };
                    result.Add(p);
                }
            }

            return this.Content(JsonConvert.SerializeObject(DataSourceLoader.Load(result, loadOptions), Formatting.None), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult GetACPermissionDetails(DataSourceLoadOptions loadOptions, int PermissionId)
        {
            // These defaults describe a new, whole-day permission starting today with no end in
            // sight. They are returned unchanged when no row matches PermissionId, with Id -1.
            var detail = new ACPermissionView
            {
                Id = -1,
                Name = string.Empty,
                Description = string.Empty,
                Allowed = true,
                Iteration = 1,
                WeekDayMask = 1,
                BeginDate = DateTime.Today.ToString("yyyy-MM-dd"),
                EndDate = "2099-12-31",
                IsMonday = false,
                IsTuesday = false,
                IsWednesday = false,
                IsThursday = false,
                IsFriday = false,
                IsSaturday = false,
                IsSunday = false,
                FromTime = "00:00",
                ToTime = "24:00",
                HolidayProfile = null,
            };

            // An untracked lookup. An unknown id leaves the defaults in place.
            var permission = this.timecardDB.tblAC_PERMISSION.AsNoTracking().Where(t => t.Id == PermissionId).FirstOrDefault();
            if (permission != null)
            {
                detail.Id = PermissionId;
                detail.Name = permission.Name;
                if (detail.Description != null)
                {
                    detail.Description = permission.Description;
                }

                detail.BeginDate = permission.Begin.ToString("yyyy-MM-dd");
                // A null End keeps the far-future default EndDate.
                if (permission.End.HasValue)
                {
                    detail.EndDate = permission.End.Value.ToString("yyyy-MM-dd");
                }

                detail.Iteration = permission.Iteration;
                // The stored integer is cast to the WeekDayMask flags and split into one boolean
                // per weekday for the form.
                WeekDayMask mask = (WeekDayMask)permission.WeekDayMask;
                detail.IsMonday = mask.HasFlag(WeekDayMask.Monday);
                detail.IsTuesday = mask.HasFlag(WeekDayMask.Tuesday);
                detail.IsWednesday = mask.HasFlag(WeekDayMask.Wednesday);
                detail.IsThursday = mask.HasFlag(WeekDayMask.Thursday);
                detail.IsFriday = mask.HasFlag(WeekDayMask.Friday);
                detail.IsSaturday = mask.HasFlag(WeekDayMask.Saturday);
                detail.IsSunday = mask.HasFlag(WeekDayMask.Sunday);
                // The colon is escaped because TimeSpan custom format strings treat ':' as a
                // literal only when escaped.
                detail.FromTime = permission.From.ToString("hh\\:mm");
                // The stored end of day 23:59:59 is shown as "24:00". UpdateACPermission maps
                // "24:00" back to 23:59:59, so the value survives a round trip.
                if (permission.To == new TimeSpan(23, 59, 59))
                {
                    detail.ToTime = "24:00";
                }
                else
                {
                    detail.ToTime = permission.To.ToString("hh\\:mm");
                }

                detail.HolidayProfile = permission.refHolidayProfile;
            }

            return this.Content(JsonConvert.SerializeObject(detail), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Delete)]
        [HttpGet]
        public ActionResult DeleteACPermission(int PermissionId, bool isAlarmTime)
        {
            // isAlarmTime only chooses between the alarm-time and permission wording. The row is
            // deleted whatever its interval type.
            var result = new ErrorResultView
            {
                Code = 0,
                Text = isAlarmTime ? "Die ausgewählte Alarmzeit wurde gelöscht." : "Die ausgewählte Zutrittsberechtigung wurde gelöscht.",
            };

            // An id that no longer exists returns Code 1 instead of throwing.
            var entity = timecardDB.tblAC_PERMISSION.Find(PermissionId);
            if (entity == null)
            {
                result.Code = 1;
                result.Text = isAlarmTime ? "Zu löschende Alarmzeit existiert nicht mehr." : "Zu löschende Zutrittsberechtigung existiert nicht mehr.";
            }
            else
            {
                // Marking the entry Deleted is enough, and DbHelper.SaveChanges issues the delete.
                timecardDB.Entry(entity).State = EntityState.Deleted;
                DbHelper.SaveChanges(this.timecardDB, result, isAlarmTime ? "Fehler beim Löschen der Alarmzeit" : "Fehler beim Löschen der Zutrittsberechtigung", true);
            }

            return this.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Modify | Security.Operation.Insert)]
        [HttpPost]
        public ActionResult UpdateACPermission(ACPermissionView permission)
        {
            // One action serves both open times and alarm times. The interval type picks the
            // wording of every message and is stored unchanged further down.
            bool isAlarmTime = permission.TimeIntervalType == (int)AccessDataType.AlarmTime;

            var result = new ErrorResultView
            {
                Code = 0,
                Text = isAlarmTime ? "Die ausgewählte Alarmzeit wurde geändert." : "Die ausgewählte Zutrittsberechtigung wurde geändert.",
            };

            // A new entity is added to the context before validation. A validation failure returns
            // before any save in this request.
            var acPermission = this.timecardDB.tblAC_PERMISSION.Find(permission.Id);
            if (acPermission == null)
            {
                acPermission = new tblAC_PERMISSION();
                this.timecardDB.tblAC_PERMISSION.Add(acPermission);
                result.Text = isAlarmTime ? "Die neue Alarmzeit wurde hinzugefügt." : "Die neue Zutrittsberechtigung wurde hinzugefügt.";
            }

            // The name is required (Code 11) and may be at most 150 characters (Code 12).
            if (string.IsNullOrEmpty(permission.Name))
            {
                result.Code = 11;
                result.Text = isAlarmTime ? "Die Bezeichnung der Alarmzeit fehlt." : "Die Bezeichnung der Zutrittsberechtigung fehlt.";
                return this.Content(JsonConvert.SerializeObject(result), "application/json");
            }

            if (permission.Name.Length > 150)
            {
                result.Code = 12;
                result.Text = isAlarmTime ? "Die Bezeichnung der Alarmzeit darf höchstens 150 Zeichen lang sein." : "Die Bezeichnung der Zutrittsberechtigung darf höchstens 150 Zeichen lang sein.";
                return this.Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // Allowed is always set to true, whatever the client sends.
            acPermission.Allowed = true;
            acPermission.Name = permission.Name;

            // An empty or null description is stored as null. More than 200 characters is rejected
            // with Code 14.
            if (permission.Description != null && permission.Description.Length > 0)
            {
                if (permission.Description.Length > 200)
                {
                    result.Code = 14;
                    result.Text = isAlarmTime ? "Die Beschreibung der Alarmzeit darf höchstens 200 Zeichen lang sein." : "Die Beschreibung der Zutrittsberechtigung darf höchstens 200 Zeichen lang sein.";
                    return this.Content(JsonConvert.SerializeObject(result), "application/json");
                }

                acPermission.Description = permission.Description;
            }
            else
            {
                acPermission.Description = null;
            }

            // Dates are parsed with the invariant culture and treated as local time. An unparsable
            // string throws FormatException, which this method does not catch.
            acPermission.Begin = DateTime.Parse(permission.BeginDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
            // Adding one day and subtracting one second moves the end to 23:59:59 of the chosen
            // end day, so that day is included in full.
            acPermission.End = DateTime.Parse(permission.EndDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal).AddDays(1).AddSeconds(-1);
            acPermission.Iteration = permission.Iteration;
            // The mask starts empty, and each ticked weekday ORs in its flag. No ticked days
            // stores 0.
            var mask = WeekDayMask.None;
            if (permission.IsMonday)
            {
                mask |= WeekDayMask.Monday;
            }

            if (permission.IsTuesday)
            {
                mask |= WeekDayMask.Tuesday;
            }

            if (permission.IsWednesday)
            {
                mask |= WeekDayMask.Wednesday;
            }

            if (permission.IsThursday)
            {
                mask |= WeekDayMask.Thursday;
            }

            if (permission.IsFriday)
            {
                mask |= WeekDayMask.Friday;
            }

            if (permission.IsSaturday)
            {
                mask |= WeekDayMask.Saturday;
            }

            if (permission.IsSunday)
            {
                mask |= WeekDayMask.Sunday;
            }

            acPermission.WeekDayMask = (int)mask;
            TimeSpan fromTimeSpan;
            // Accepts TimeSpan text such as "08:30", which becomes 8 h 30 min. Text that does not
            // parse returns Code 13.
            if (!TimeSpan.TryParse(permission.FromTime, out fromTimeSpan))
            {
                result.Code = 13;
                result.Text = "Der Startwert des Zeitraums hat ein ungültiges Format.";
                return this.Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // "24:00" from the form is stored as the last second of the day, 23:59:59, which
            // GetACPermissionDetails shows as "24:00" again.
            if (permission.ToTime == "24:00")
            {
                permission.ToTime = "23:59:59";
            }

            TimeSpan toTimeSpan;
            if (!TimeSpan.TryParse(permission.ToTime, out toTimeSpan))
            {
                result.Code = 14;
                result.Text = "Der Endwert des Zeitraums hat ein ungültiges Format.";
                return this.Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // From 00:00 and To 00:00 add up to zero, and that case is stored as the whole day
            // from 00:00:00 to 23:59:59.
            var combinedTime = fromTimeSpan + toTimeSpan;
            if (combinedTime.TotalSeconds == 0)
            {
                // all day
                acPermission.From = new TimeSpan(0, 0, 0);
                acPermission.To = new TimeSpan(23, 59, 59);
            }
            else
            {
                // A To of 00:00 with a later From means "until end of day". For example, 08:00 to
                // 00:00 becomes 08:00 to 23:59:59.
                if (toTimeSpan.TotalSeconds == 0)
                {
                    // all day
                    toTimeSpan = new TimeSpan(23, 59, 59);
                }

                // The end must be strictly after the start. For example, 10:00 to 10:00 or 12:00
                // to 09:00 is rejected with Code 15.
                if (toTimeSpan <= fromTimeSpan)
                {
                    result.Code = 15;
                    result.Text = "Der Endwert des Zeitraums liegt vor dem Startwert des Zeitraums.";
                    return this.Content(JsonConvert.SerializeObject(result), "application/json");
                }

                acPermission.From = fromTimeSpan;
                acPermission.To = toTimeSpan;
            }

            // Null, 0 or negative holiday profile ids all clear the reference.
            if (permission.HolidayProfile.HasValue && permission.HolidayProfile > 0)
            {
                acPermission.refHolidayProfile = permission.HolidayProfile;
            }
            else
            {
                acPermission.refHolidayProfile = null;
            }

            // The stored type decides which list shows the row: GetACPermissions takes OpenTime
            // and GetBlockingTimes takes AlarmTime.
            acPermission.eTimeIntervalType = permission.TimeIntervalType;

            DbHelper.SaveChanges(this.timecardDB, result, isAlarmTime ? "Fehler beim Einfügen oder Ändern der Alarmzeit" : "Fehler beim Einfügen oder Ändern der Zutrittsberechtigung", true);
            // Read after the save, so a newly inserted row reports the id that the database
            // assigned.
            result.Id = acPermission.Id;

            return this.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult GetACAccessGroup(DataSourceLoadOptions loadOptions, int AccessGroupId)
        {
            // Returned as is, with Id -1, when no group matches AccessGroupId.
            var detail = new ACAccessGroupView
            {
                Id = -1,
                Name = string.Empty,
                Description = string.Empty,
                AccessIDs = null,
                isUsed = false,
            };

            var acGroup = this.timecardDB.tblAC_ACCESSGROUP.AsNoTracking().Where(t => t.Id == AccessGroupId).FirstOrDefault();
            if (acGroup != null)
            {
                detail.Id = AccessGroupId;
                detail.Name = acGroup.Name;
                if (detail.Description != null)
                {
                    detail.Description = acGroup.Description;
                }

                // isUsed is true once any ltblAC_PROFILE row references this group.
                if (acGroup.ltblAC_PROFILE.Any())
                {
                    detail.isUsed = true;
                }

                // The entrance ids are converted to nullable ints to fit the AccessIDs type of the
                // view model.
                int[] accIds = acGroup.tblAC_ACCESS.Select(a => a.Id).ToArray();
                    detail.AccessIDs = Array.ConvertAll(accIds, value => (Nullable<int>)value);
                }

            return this.Content(JsonConvert.SerializeObject(detail), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult GetGroupsAndDepartments(DataSourceLoadOptions loadOptions)
        {
            // Only active groups that are neither departments nor generated are offered, ordered
            // by name.
            var rs = timecardDB.tblGROUP.AsNoTracking().Where(t => !t.Generated && !t.Department && t.Active == true).OrderBy(t => t.Name);
            var r = rs.Select(t => new { t.Id, t.Name }).ToList();

            var resultList = new List<GroupView>();

            foreach (var group in r)
            {
                var singleGroup = new GroupView
                {
                    Name = group.Name,
                    Id = group.Id,
                };

                string members = string.Empty;
                // Counts only current ordinary memberships: not the default group, not a leader,
                // already started, and with no end date or an end date still ahead.
                var personGroups = timecardDB.ltblPERSON_GROUPS.Where(t => t.refGroup == group.Id && !t.IsDefault && !t.Leader && t.ValidFrom <= DateTime.Now && (!t.ValidTo.HasValue || (t.ValidTo.Value >= DateTime.Now)));
                foreach (var p in personGroups.OrderBy(t => t.tblPERSON.Surname).ThenBy(t => t.tblPERSON.Firstname))
                {
                    // The person is loaded with a separate query for each membership, and their
                    // "Firstname Surname, " is appended. The same Trim steps as above remove the
                    // trailing separator.
                    var person = timecardDB.tblPERSON.FirstOrDefault(t => t.Id == p.refPerson);

                    members = members + person.Firstname + " " + person.Surname + ", ";
                }

                singleGroup.Members = members.Trim().Trim(',');
                resultList.Add(singleGroup);
            }

            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(resultList, loadOptions)), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult GetACPermissionGroup(DataSourceLoadOptions loadOptions, int PermissionGroupId)
        {
            // Returned as is, with Id -1, when no permission group matches PermissionGroupId.
            var detail = new ACPermissionGroupView
            {
                Id = -1,
                Name = string.Empty,
                Description = string.Empty,
                PermissionIDs = null,
                isUsed = false,
            };

            var permissionGroup = this.timecardDB.tblAC_PERMISSIONGROUP.AsNoTracking().Where(t => t.Id == PermissionGroupId).FirstOrDefault();
            if (permissionGroup != null)
            {
                detail.Id = PermissionGroupId;
                detail.Name = permissionGroup.Name;
                if (detail.Description != null)
                {
                    detail.Description = permissionGroup.Description;
                }

                // isUsed is true once any profile row references this permission group.
                if (permissionGroup.ltblAC_PROFILE.Any())
                {
                    detail.isUsed = true;
                }

                // The ids are converted to nullable ints to match PermissionIDs.
                int[] accIds = permissionGroup.tblAC_PERMISSION.Select(a => a.Id).ToArray();
                detail.PermissionIDs = Array.ConvertAll(accIds, value => (Nullable<int>)value);
                }

            return this.Content(JsonConvert.SerializeObject(detail), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Modify | Security.Operation.Insert)]
        [HttpPost]
        public ActionResult UpdateACAccessGroup(ACAccessGroupView groupDetails)
        {
            var result = new ErrorResultView
            {
                Code = 0,
                Text = "Die ausgewählte Eingangsgruppe wurde geändert.",
            };

            // Any exception in the block is logged and turned into Code 1 with a generic message.
            // The submitted id is echoed back.
            try
            {
            var acGroup = this.timecardDB.tblAC_ACCESSGROUP.Find(groupDetails.Id);
            if (acGroup == null)
            {
                acGroup = new tblAC_ACCESSGROUP();
                this.timecardDB.tblAC_ACCESSGROUP.Add(acGroup);
                result.Text = "Die neue Eingangsgruppe wurde hinzugefügt.";
            }

            acGroup.Name = groupDetails.Name;
            // AccessType is always "Default", the same value UpdateACProfile uses for generated
            // groups.
            acGroup.AccessType = "Default";

            acGroup.Description = groupDetails.Description;

            // The group's entrances are synced to the submitted list: missing ones are added, then
            // unlisted ones are removed. For example, existing {1, 2} with submitted [2, 3]
            // becomes {2, 3}. A null list removes every entrance.
            var allAccessIds = groupDetails.AccessIDs;
            if (allAccessIds != null)
            {
                foreach (int accessId in allAccessIds)
                {
                        var acc = this.timecardDB.tblAC_ACCESS.Where(a => a.Id == accessId).FirstOrDefault();
                    if (!acGroup.tblAC_ACCESS.Contains(acc))
                    {
                        acGroup.tblAC_ACCESS.Add(acc);
                    }
                }
            }

            // ToList takes a copy because removing from the navigation collection while
            // enumerating it would throw InvalidOperationException.
            foreach (var a in acGroup.tblAC_ACCESS.ToList())
            {
                if (allAccessIds == null || !allAccessIds.Contains(a.Id))
                {
                    acGroup.tblAC_ACCESS.Remove(a);
                }
            }

            // The save writes the name, description and membership changes together. Afterwards
            // result.Id holds the saved group's id.
            DbHelper.SaveChanges(this.timecardDB, result, "Fehler beim Einfügen oder Ändern der Eingangsgruppe", true);
            result.Id = acGroup.Id;
            }
            catch (Exception exc)
            {
                log.Fatal(JsonConvert.SerializeObject(exc));
                result.Code = 1;
                result.Text = "Fehler beim Einfügen oder Ändern der Eingangsgruppe";
                result.Id = groupDetails.Id;
            }

            return this.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Modify | Security.Operation.Insert)]
        [HttpPost]
        public ActionResult UpdateACPermissionGroup(ACPermissionGroupView groupDetails)
        {
            var result = new ErrorResultView
            {
                Code = 0,
                Text = "Die ausgewählte Berechtigungsgruppe wurde geändert.",
            };

            try
            {
            // The same find-or-create and sync scheme as UpdateACAccessGroup, applied to
            // permissions.
            var permissionGroup = this.timecardDB.tblAC_PERMISSIONGROUP.Find(groupDetails.Id);
            if (permissionGroup == null)
            {
                permissionGroup = new tblAC_PERMISSIONGROUP();
                this.timecardDB.tblAC_PERMISSIONGROUP.Add(permissionGroup);
                result.Text = "Die neue Berechtigungsgruppe wurde hinzugefügt.";
            }

            permissionGroup.Name = groupDetails.Name;
            permissionGroup.Description = groupDetails.Description;

            // Every listed permission id not yet in the group is added. A null list adds nothing,
            // and the removal pass below then clears the group.
            var allPermissionIds = groupDetails.PermissionIDs;
            if (allPermissionIds != null)
            {
                foreach (int permissionId in allPermissionIds)
                {
                        var per = this.timecardDB.tblAC_PERMISSION.Where(a => a.Id == permissionId).FirstOrDefault();
                    if (!permissionGroup.tblAC_PERMISSION.Contains(per))
                    {
                        permissionGroup.tblAC_PERMISSION.Add(per);
                    }
                }
            }

            // Iterates a copy so that Remove does not alter the collection being enumerated.
            foreach (var a in permissionGroup.tblAC_PERMISSION.ToList())
            {
                if (allPermissionIds == null || !allPermissionIds.Contains(a.Id))
                {
                    permissionGroup.tblAC_PERMISSION.Remove(a);
                }
            }

            DbHelper.SaveChanges(this.timecardDB, result, "Fehler beim Einfügen oder Ändern der Eingangsgruppe", true);
            result.Id = permissionGroup.Id;
                }
            catch (Exception exc)
            {
                // Logs the exception, reports Code 1 and returns the submitted group id.
                log.Fatal(JsonConvert.SerializeObject(exc));
                result.Code = 1;
                result.Text = "Fehler beim Einfügen oder Ändern der Berechtigungsgruppe";
                result.Id = groupDetails.Id;
        }

            return this.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        // get the available access groups
        /// <summary>
        /// Returns the available access groups
        /// </summary>
        /// <param name="loadOptions">Options for loading the datasource.</param>
        /// <returns>Returns the available access groups.</returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult GetACAccessGroups(DataSourceLoadOptions loadOptions)
        {
            var resultList = new List<ACAccessGroupView>();

            // Generated access groups are skipped, so only groups created through
            // UpdateACAccessGroup appear. Members is built and trimmed in the same way as for
            // permission groups.
            var dbList = timecardDB.tblAC_ACCESSGROUP.Where(t => !t.Generated);

            foreach (var accessGroup in dbList)
            {
                string accesses = string.Empty;
                foreach (string access in accessGroup.tblAC_ACCESS.Select(t => t.Name))
                {
                    accesses = accesses + access + ", ";
                }

                var singleAccessGroup = new ACAccessGroupView
                {
                    Id = accessGroup.Id,
                    Name = accessGroup.Name,
                    Description = accessGroup.Description,
                    Members = accesses.Trim().Trim(','),
                };

                resultList.Add(singleAccessGroup);
            }

            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(resultList, loadOptions)), "application/json");
        }

        // get the available access points
        /// <summary>
        /// Returns the available access points
        /// </summary>
        /// <param name="loadOptions">Options for loading the datasource.</param>
        /// <returns>Returns the available access points.</returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult GetACAccesses(DataSourceLoadOptions loadOptions)
        {
            // The projection runs in SQL and returns every entrance in database order. Sorting is
            // left to loadOptions.
            var rs = timecardDB.tblAC_ACCESS.AsNoTracking().Select(t => new ACAccessView
            {
                Id = t.Id,
                Name = t.Name,
                Device = t.refDevice,
                Description = t.Description,
                OpenSignalInSec = t.OpenSignalInSec,
            }).ToList();

            return this.Content(JsonConvert.SerializeObject(DataSourceLoader.Load(rs, loadOptions)), "application/json");
        }

        // get the available access permissions
        /// <summary>
        /// Returns the available access permissions
        /// </summary>
        /// <param name="loadOptions">Options for loading the datasource.</param>
        /// <returns>Returns the available access permissions.</returns>
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        [HttpGet]
        public ActionResult GetACPermissions(DataSourceLoadOptions loadOptions)
        {
            // Only open-time rows are returned. AsEnumerable moves the rest of the query into
            // memory, so TimeSpan.ToString runs there and produces text such as "08:00:00".
            var rs = timecardDB.tblAC_PERMISSION.AsNoTracking().Where(p => p.eTimeIntervalType == (int)AccessDataType.OpenTime).AsEnumerable().Select(t => new ACPermissionView
            {
                Id = t.Id,
                Name = t.Name,
                Description = t.Description,
                FromTime = t.From.ToString(),
                ToTime = t.To.ToString(),
                WeekDayMask = t.WeekDayMask,
                Iteration = t.Iteration,
                HolidayProfile = t.refHolidayProfile,
                WeekDaysString = "",
            }).ToList();

            foreach (var v in rs)
            {
                // An Iteration of 1 is shown as "Täglich" (daily), without a weekday list or
                // holiday note.
                if (v.Iteration == 1)
                {
                    v.WeekDaysString = "Täglich";
                }
                else
                {
                    // The mask bits are read as 2 = Mo, 4 = Di, 8 = Mi, 16 = Do, 32 = Fr and 64 =
                    // Sa, with 1 = So appended last. For example, 7 gives "Mo,Di,So,".
                    if ((v.WeekDayMask & 2) == 2)
                    {
                        v.WeekDaysString += "Mo,";
                    }

                    if ((v.WeekDayMask & 4) == 4)
                    {
                        v.WeekDaysString += "Di,";
                    }

                    if ((v.WeekDayMask & 8) == 8)
                    {
                        v.WeekDaysString += "Mi,";
                    }

                    if ((v.WeekDayMask & 16) == 16)
                    {
                        v.WeekDaysString += "Do,";
                    }

                    if ((v.WeekDayMask & 32) == 32)
                    {
                        v.WeekDaysString += "Fr,";
                    }

                    if ((v.WeekDayMask & 64) == 64)
                    {
                        v.WeekDaysString += "Sa,";
                    }

                    if ((v.WeekDayMask & 1) == 1)
                    {
                        v.WeekDaysString += "So,";
                    }

                    // A linked holiday profile adds "nicht Feiertage" (not on holidays) to open
                    // times.
                    if (v.HolidayProfile.HasValue)
                    {
                        v.WeekDaysString += "nicht Feiertage,";
                    }
                }

                // delete coma at last element
                v.WeekDaysString = v.WeekDaysString.Trim(',');
            }

            return this.Content(JsonConvert.SerializeObject(DataSourceLoader.Load(rs, loadOptions)), "application/json");
        }

        // get the available blocking times
        /// <summary>
        /// Returns the available blocking times
        /// </summary>
        /// <param name="loadOptions">Options for loading the datasource.</param>
        /// <returns>Returns the available blocking times.</returns>
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        [HttpGet]
        public ActionResult GetBlockingTimes(DataSourceLoadOptions loadOptions)
        {
            // This is GetACPermissions restricted to alarm-time rows. It differs only in the
            // holiday label appended further down.
            var result = timecardDB.tblAC_PERMISSION.AsNoTracking().Where(p => p.eTimeIntervalType == (int)AccessDataType.AlarmTime).AsEnumerable().Select(t => new ACPermissionView
            {
                Id = t.Id,
                Name = t.Name,
                Description = t.Description,
                FromTime = t.From.ToString(),
                ToTime = t.To.ToString(),
                WeekDayMask = t.WeekDayMask,
                Iteration = t.Iteration,
                HolidayProfile = t.refHolidayProfile,
                WeekDaysString = "",
            }).ToList();

            foreach (var v in result)
            {
                // The same weekday text as for open times: "Täglich" when Iteration is 1,
                // otherwise the day abbreviations taken from the mask bits.
                if (v.Iteration == 1)
                {
                    v.WeekDaysString = "Täglich";
                }
                else
                {
                    if ((v.WeekDayMask & 2) == 2)
                    {
                        v.WeekDaysString += "Mo,";
                    }

                    if ((v.WeekDayMask & 4) == 4)
                    {
                        v.WeekDaysString += "Di,";
                    }

                    if ((v.WeekDayMask & 8) == 8)
                    {
                        v.WeekDaysString += "Mi,";
                    }

                    if ((v.WeekDayMask & 16) == 16)
                    {
                        v.WeekDaysString += "Do,";
                    }

                    if ((v.WeekDayMask & 32) == 32)
                    {
                        v.WeekDaysString += "Fr,";
                    }

                    if ((v.WeekDayMask & 64) == 64)
                    {
                        v.WeekDaysString += "Sa,";
                    }

                    if ((v.WeekDayMask & 1) == 1)
                    {
                        v.WeekDaysString += "So,";
                    }

                    if (v.HolidayProfile.HasValue)
                    {
                        // For alarm times a linked holiday profile adds "Feiertage" (holidays),
                        // where open times get "nicht Feiertage". Trim(',') then drops the final
                        // comma, and an empty mask with no profile leaves "".
                        v.WeekDaysString += "Feiertage,";
                    }
                }

                // delete coma at last element
                v.WeekDaysString = v.WeekDaysString.Trim(',');
            }

            return this.Content(JsonConvert.SerializeObject(DataSourceLoader.Load(result, loadOptions)), "application/json");
        }

        // get a single access point depending on the access id
        /// <summary>
        /// Returns the access point with the given id
        /// </summary>
        /// <param name="loadOptions">Options for loading the datasource.</param>
        /// <param name="AccessId">Id of the required access point.</param>
        /// <returns>Returns the access point with the given id.</returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        public ActionResult GetACAccess(DataSourceLoadOptions loadOptions, int AccessId)
        {
            // These defaults are returned, with Id -1, when AccessId matches no entrance.
            var detail = new ACAccessView
            {
                Id = -1,
                Name = string.Empty,
                Description = string.Empty,
                OpenSignalInSec = 0,
                Device = 0,
                OfficeMode = false,
                AlarmTimes = new int[0],
                OpenTimes = new int[0],
                IsUsed = false,
            };

            var access = this.timecardDB.tblAC_ACCESS.AsNoTracking().Where(t => t.Id == AccessId).FirstOrDefault();
            if (access != null)
            {
                detail.Id = AccessId;
                detail.Name = access.Name;
                if (detail.Description != null)
                {
                    detail.Description = access.Description;
                }

                detail.Device = access.refDevice;
                detail.OpenSignalInSec = access.OpenSignalInSec;
                detail.OfficeMode = access.OfficeMode;
                // The entrance's linked time windows are split by interval type into two id
                // arrays, which match the two lists that UpdateACAccess accepts.
                detail.AlarmTimes = access.tblAC_PERMISSION.Where(t => t.eTimeIntervalType == (int)AccessDataType.AlarmTime).Select(p => p.Id).ToArray();
                detail.OpenTimes = access.tblAC_PERMISSION.Where(t => t.eTimeIntervalType == (int)AccessDataType.OpenTime).Select(p => p.Id).ToArray();
                // IsUsed is true once any booking references the entrance.
                detail.IsUsed = access.tblAC_BOOKING.Any();
            }

            return this.Content(JsonConvert.SerializeObject(detail), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Modify | Security.Operation.Insert)]
        [HttpPost]
        public ActionResult UpdateACAccess(ACAccessView access)
        {
            var result = new ErrorResultView
            {
                Code = 0,
                Text = "Der ausgewählte Eingang wurde geändert.",
            };

            // insert new access in the database with default values
            var newAccess = this.timecardDB.tblAC_ACCESS.Find(access.Id);
            // A new entrance is added to the context before validation. On a validation failure
            // this request returns without saving.
            if (newAccess == null)
            {
                newAccess = new tblAC_ACCESS();
                this.timecardDB.tblAC_ACCESS.Add(newAccess);
                result.Text = "Der neue Eingang wurde hinzugefügt.";
            }

            // The name is required (Code 11) and may be at most 40 characters (Code 12). A
            // description over 200 characters gives Code 14, and an empty one is stored as null.
            if (string.IsNullOrEmpty(access.Name))
            {
                result.Code = 11;
                result.Text = "Die Bezeichnung des Eingangs fehlt.";

                return this.Content(JsonConvert.SerializeObject(result), "application/json");
            }

            if (access.Name.Length > 40)
            {
                result.Code = 12;
                result.Text = "Die Bezeichnung des Eingangs darf höchstens 40 Zeichen lang sein.";

                return this.Content(JsonConvert.SerializeObject(result), "application/json");
            }

            newAccess.Name = access.Name;

            if (access.Description != null && access.Description.Length > 0)
            {
                if (access.Description.Length > 200)
                {
                    result.Code = 14;
                    result.Text = "Die Beschreibung des Eingangs darf höchstens 200 Zeichen lang sein.";

                    return this.Content(JsonConvert.SerializeObject(result), "application/json");
                }
                else
                {
                    newAccess.Description = access.Description;
                }
            }
            else
            {
                newAccess.Description = null;
            }

            // Each listed open-time id not yet linked to the entrance is looked up and added.
            int[] openTimes = access.OpenTimes;
            if (openTimes != null)
            {
                foreach (var openTimeId in openTimes)
                {
                    var time = this.timecardDB.tblAC_PERMISSION.Where(a => a.Id == openTimeId).FirstOrDefault();
                    if (!newAccess.tblAC_PERMISSION.Where(t => t.Id == openTimeId).Any())
                    {
                        newAccess.tblAC_PERMISSION.Add(time);
                    }
                }
            }

            // Removes only open-time links that are missing from the list, so alarm-time links
            // survive this pass. A null list removes all open-time links, and ToList gives a copy
            // that is safe to edit.
            foreach (var x in newAccess.tblAC_PERMISSION.Where(t => t.eTimeIntervalType == (int)AccessDataType.OpenTime).ToList())
            {
                if (openTimes == null || !openTimes.Contains(x.Id))
                {
                    newAccess.tblAC_PERMISSION.Remove(x);
                }
            }

            // Alarm times are synced the same way. Their removal pass touches only AlarmTime rows.
            int[] alarmTimes = access.AlarmTimes;
            if (alarmTimes != null)
            {
                foreach (int alarmTimeId in alarmTimes)
                {
                    var time = this.timecardDB.tblAC_PERMISSION.Where(a => a.Id == alarmTimeId).FirstOrDefault();
                    if (!newAccess.tblAC_PERMISSION.Where(t => t.Id == alarmTimeId).Any())
                    {
                        newAccess.tblAC_PERMISSION.Add(time);
                    }
                }
            }

            foreach (var x in newAccess.tblAC_PERMISSION.Where(t => t.eTimeIntervalType == (int)AccessDataType.AlarmTime).ToList())
            {
                if (alarmTimes == null || !alarmTimes.Contains(x.Id))
                {
                    newAccess.tblAC_PERMISSION.Remove(x);
                }
            }

            // Device 0 from the form means "no device" and is stored as null.
            if (access.Device == 0)
            {
                access.Device = null;
            }

            // A device may serve only one entrance. If another entrance (Id other than this one)
            // already references it, Code 12 is returned with that entrance's name.
            if (access.Device.HasValue)
            {
                // for every device of of type eEventManaged there is exactly one sub device that has the same name,
                // so they should always have same names. If user set other name in GUI addTransaction will set the device name
                // to be the same as the subdevice.
                if (this.timecardDB.tblAC_ACCESS.Where(a => a.refDevice == access.Device && a.Id != access.Id).Any())
                {
                    var otherTerm = this.timecardDB.tblAC_ACCESS.Where(a => a.refDevice == access.Device).FirstOrDefault();
                    result.Code = 12;
                    result.Text = "Dieses Terminal ist bereits dem Eingang: " + otherTerm.Name + " zugewiesen. Ein Terminal darf nur einem Eingang zugewiesen sein.";
                    return this.Content(JsonConvert.SerializeObject(result), "application/json");
                }
            }

            // The sub-device's name change is tracked and written by the same SaveChanges as the
            // entrance.
            var device = this.timecardDB.tblSUBDEVICE.Where(t => t.refDevice == access.Device).FirstOrDefault();
            if (device != null)
            {
                device.Name = access.Name;
            }

            // Device, office mode and open-signal duration are copied only after every check has
            // passed.
            newAccess.refDevice = access.Device;
            newAccess.OfficeMode = access.OfficeMode;
            newAccess.OpenSignalInSec = access.OpenSignalInSec;

            // After the save, result.Id carries the database-assigned id of a new entrance.
            DbHelper.SaveChanges(this.timecardDB, result, "Fehler beim Einfügen oder Ändern des Eingangs", true);

            result.Id = newAccess.Id;

            return this.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        // removes an access point from the database
        /// <summary>
        /// Deletes the access point with the given id
        /// </summary>
        /// <param name="AccessId">Id of the required access point.</param>
        /// <returns>Returns the delete result.</returns>
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Delete)]
        [HttpGet]
        public ActionResult DeleteACAccess(int AccessId)
        {
            var result = new ErrorResultView
            {
                Code = 0,
                Text = "Der ausgewählte Eingang wurde gelöscht.",
            };

            // An unknown id gives Code 1. Otherwise the entrance is marked Deleted and saved.
            var entity = this.timecardDB.tblAC_ACCESS.Find(AccessId);
            if (entity == null)
            {
                result.Code = 1;
                result.Text = "Zu löschender Eingang existiert nicht mehr.";
            }
            else
            {
                this.timecardDB.Entry(entity).State = EntityState.Deleted;
                DbHelper.SaveChanges(this.timecardDB, result, "Fehler beim Löschen des Eingangs", true);
            }

            return this.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        // get the available devices
        /// <summary>
        /// Returns the available devices
        /// </summary>
        /// <param name="loadOptions">Options for loading the datasource.</param>
        /// <returns>Returns all available devices.</returns>
        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Display)]
        [HttpGet]
        public ActionResult GetDevices(DataSourceLoadOptions loadOptions)
        {

            // Uses the same device filter and version check as ACAccess, but returns the list as
            // JSON through DataSourceLoader instead of a view model.
            var devices = new List<DeviceListView>();
            TIMECARDEntities entities = this.timecardDB as TIMECARDEntities;
            var tblDevices = entities.tblDEVICE.Where(t =>
                            t.eType == (int)eINTERFACE.eVirtual ||
                            t.eType == (int)eINTERFACE.eSerial ||
                            t.eType == (int)eINTERFACE.eTCP ||
                            t.eType == (int)eINTERFACE.eTCPMASTER ||
                            t.eType == (int)eINTERFACE.eEventManaged).OrderBy(t => t.Name);

            foreach (var terminal in tblDevices)
            {
                var currentDevice = new DeviceListView()
                {
                    Id = terminal.Id,
                    Name = terminal.Name,
                    HasOpentime = false,
                };

                if (terminal.eType == (int)eINTERFACE.eEventManaged)
                {
                    var subterminals = entities.tblSUBDEVICE.Where(t => t.refDevice == terminal.Id);
                    if (subterminals.Any())
                    {
                        int version;
                        // As in ACAccess, an unparsable version counts as 0, so HasOpentime is
                        // false.
                        int.TryParse(terminal.Version, out version);
                        currentDevice.HasOpentime = version >= 3;
                        devices.Add(currentDevice);
                    }
                }
                else
                {
                    devices.Add(currentDevice);
                }
            }

            return this.Content(JsonConvert.SerializeObject(DataSourceLoader.Load(devices, loadOptions)), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Delete)]
        [HttpGet]
        public ActionResult DeleteACAccessGroup(int Id)
        {
            var result = new ErrorResultView
            {
                Code = 0,
                Text = "Die ausgewählte Eingangsgruppe wurde gelöscht.",
            };

            // An unknown id gives Code 1. Otherwise the entry is marked Deleted and saved.
            var entity = this.timecardDB.tblAC_ACCESSGROUP.Find(Id);
            if (entity == null)
            {
                result.Code = 1;
                result.Text = "Zu löschende Eingangsgruppe existiert nicht mehr.";
            }
            else
            {
                this.timecardDB.Entry(entity).State = EntityState.Deleted;
                DbHelper.SaveChanges(this.timecardDB, result, "Fehler beim Löschen des Eingangs", true);
            }

            return this.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Delete)]
        [HttpGet]
        public ActionResult DeleteACPermissionGroup(int Id)
        {
            var result = new ErrorResultView
            {
                Code = 0,
                Text = "Die ausgewählte Berechtigungsgruppe wurde gelöscht.",
            };

            // Same delete pattern as for access groups, applied to permission groups.
            var entity = this.timecardDB.tblAC_PERMISSIONGROUP.Find(Id);
            if (entity == null)
            {
                result.Code = 1;
                result.Text = "Zu löschende Berechtigungsgruppe existiert nicht mehr.";
            }
            else
            {
                this.timecardDB.Entry(entity).State = EntityState.Deleted;
                DbHelper.SaveChanges(this.timecardDB, result, "Fehler beim Löschen des Eingangs", true);
            }

            return this.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Security.Function.AccessControl, Operations = Security.Operation.Delete)]
        [HttpGet]
        public ActionResult DeleteACProfile(int Id)
        {
            var result = new ErrorResultView
            {
                Code = 0,
                Text = "Die ausgewählte Zutrittslogik wurde gelöscht.",
            };

            // An existing profile is removed through DeleteProfileWithName, the same helper that
            // UpdateACProfile calls before it adds the replacement row.
            var entity = this.timecardDB.tblAC_PROFILENAME.Find(Id);
            if (entity == null)
            {
                result.Code = 1;
                result.Text = "Zu löschende Zutrittslogik existiert nicht mehr.";
            }
            else
            {
                DeleteProfileWithName(entity, result);
            }

            return this.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Gives newGroup one membership row per person id, valid from now with no end date,
        /// neither default nor leader. Nothing is written until the caller saves, and a null array
        /// adds nothing.
        /// </summary>
        private void GeneratePersonGroups(int[] persons, tblGROUP newGroup)
        {
            if (persons != null)
            {
                foreach (int personId in persons)
                {
                    var person = this.timecardDB.tblPERSON.Where(p => p.Id == personId).FirstOrDefault();

                    // The rows are added through the group's navigation collection, so EF fills in
                    // the group reference when the caller saves.
                    newGroup.ltblPERSON_GROUPS.Add(
                    new ltblPERSON_GROUPS()
                    {
                        refPerson = personId,
                        IsDefault = false,
                        Leader = false,
                        ValidFrom = DateTime.Now,
                        ValidTo = null,
                    });
                }
            }
        }

        /// <summary>
        /// Creates groups which have the flag generated set to true therefore the will be not visible in the gui
        /// the empty "Generierte Zutrittsgruppe" are for the rename of the group because we need the ids from the groups to
        /// name them correctly
        /// </summary>
        /// <param name="permissions">The ids of the allowed permissions</param>
        /// <param name="newGroup">The group which will hold the permissions</param>
        private void GeneratePermissionGroups(int[] permissions, tblAC_PERMISSIONGROUP newGroup)
        {
            // A null array leaves the group empty. Otherwise each id is looked up with its own
            // query and linked through the many-to-many collection.
            if (permissions != null)
            {
                foreach (int permissionId in permissions)
                {
                    var permission = this.timecardDB.tblAC_PERMISSION.Where(p => p.Id == permissionId).FirstOrDefault();

                    newGroup.tblAC_PERMISSION.Add(permission);
                }
            }
        }

        /// <summary>
        /// Mirrors GeneratePermissionGroups for entrances. Each access id is fetched with its own
        /// query and added to newGroup's tblAC_ACCESS collection, which the caller then saves.
        /// </summary>
        private void GenerateAccessGroups(int[] accesses, tblAC_ACCESSGROUP newGroup)
        {
            if (accesses != null)
            {
                foreach (int accId in accesses)
                {
                    var acc = this.timecardDB.tblAC_ACCESS.Where(p => p.Id == accId).FirstOrDefault();

                    newGroup.tblAC_ACCESS.Add(acc);
                }
            }
        }
    }
}
