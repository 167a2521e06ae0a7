/*
 * Builds the person-management page. It reads the Webclient from session, copies its permissions
 * for the Personalien function into ViewBag, loads settings and lookup lists from timecardDB into
 * a PersonUIView, and fetches directory users when the configured login mode asks for them.
 * Control runs top to bottom inside one try block, and the ViewBag values and model arrays are all
 * set before View(model) returns.
 */
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Person Controller (MVC)
    /// </summary>
    public partial class PersonsController : TcDbController
    {
        /// <summary>
        /// Returns the Person's view (MVC) for selection result list.
        /// </summary>
        /// <returns>The Person's view (MVC) for selection result list.</returns>
        public async Task<ActionResult> Index(int? id, int? oldVersion)
        {
			try
			{
                ViewBag.PageName = "Personen verwalten";

                // If the session holds no Webclient, the as-cast yields null and the next line
                // throws; the outer catch then hands that exception to HandleException.
                var webclient = Session["Webclient"] as Webclient;
                ViewBag.IsInsertAllowed = webclient.IsFunctionAllowed(Function.Personalien, Operation.Create);
                ViewBag.IsUpdateAllowed = webclient.IsFunctionAllowed(Function.Personalien, Operation.Update);
                ViewBag.IsDeleteAllowed = webclient.IsFunctionAllowed(Function.Personalien, Operation.Delete);
                ViewBag.IsOnlySelfEntries = webclient.IsFunctionAllowed(Function.Personalien, Operation.OnlySelfEntries);

                ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
                ViewBag.UserName = webclient._LoginUsername;
                ViewBag.UserId = DbHelper.GetCurrentPersonId(timecardDB);
                ViewBag.Id = -1;
                // The key differs by webclient.Elevated, so each value of Elevated gets its own
                // stored list under a separate key.
                ViewBag.StorageKeyPersonList = "person_list_v0_" + webclient.Elevated; // You need to change the version identifier when the data model of the JS part changed.
                // Without an id, ViewBag.Id stays -1.
                if (id != null) ViewBag.Id = id;
                ViewBag.OldVersion = 0; // 0 = disabled.
                // Any supplied value enables it, so oldVersion=0 still sets OldVersion to 1.
                if (oldVersion != null) ViewBag.OldVersion = 1; // 1 = enabled.
                ViewBag.IsHolidayProfilesDefined = timecardDB.tblHOLIDAY_PROFILE.Any();
                ViewBag.IsAttachmentSelectAllowed = webclient.IsFunctionAllowed(Function.ArbeitnehmerStammdatenCuaAuswahl, Operation.Read);

                // Takes the login-mode key name from the first viewSettingsKeyname row and passes
                // it to uspGetSettings. If no settings row comes back or its IntValue is null, the
                // default below applies.
                uspGetSettings_Result trs = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().KeyLoginMode).FirstOrDefault();
                if ((trs != null) && (trs.IntValue != null)) ViewBag.LoginMode = trs.IntValue;
                else ViewBag.LoginMode = 1; // 1 = SSO with pattern matching (default value).

                // True as soon as one person has a non-empty PersonalFile.
                ViewBag.IsPersonalFileConnected = timecardDB.tblPERSON.Where(t => t.PersonalFile != null && t.PersonalFile.Length > 0).Any();
                ViewBag.IsPersonNoAlphaActive = IsPersonNoAlphaActive();
                var model = new PersonUIView();

				// Get drop down content.
				model.TRecGroups = timecardDB.tblGROUP.OrderBy(t => t.Name).Where(t => t.Active && t.tblTREC_PROFILE.Count() == 1).OrderBy(t => t.Name).Select(t => new SimpleListView { Id = t.Id, Name = t.Name }).ToArray();
				model.Regions = timecardDB.tblREGION.Where(t => t.Active).Select(t => new SimpleListView { Id = t.Id, Name = t.Name }).ToArray();
				model.UserProfiles = timecardDB.tblUSERPROFILE.OrderBy(t => t.Name).Select(t => new SimpleListView { Id = t.Id, Name = t.Name }).ToArray();
				model.WorkingProfiles = timecardDB.tblWORKING_PROFILE.Where(t => t.Active == true).OrderBy(t => t.Name).Select(t => new SimpleListView { Id = t.Id, Name = t.Name }).ToArray();
				// Holiday profiles are sorted by Id, not by name like the other lists.
				model.HolidayProfiles = timecardDB.tblHOLIDAY_PROFILE.Where(t => t.Deleted == false).OrderBy(t => t.Id).Select(t => new SimpleListView { Id = t.Id, Name = t.Name }).ToArray();
				// Free fields with eType 1 that are active and not system fields, in OrderNo
				// order. Each entry starts with Id -1 and an empty Value.
				model.FreeFields = timecardDB.tblFREE_FIELD.Where(t => t.eType == 1 && t.Active && t.System == false).OrderBy(t => t.OrderNo).Select(d => new FreeFieldEntryView { Id = -1, FreeFieldId = d.Id, DataType = d.eDataType, Name = d.Name, Lookup = d.Lookup, Value = string.Empty }).ToArray();
				var twp = timecardDB.tblWORKING_PROFILE.Where(w => w.Active == true && w.eTargetType == (int)ProfileTargetType.Daily).Select(w => new WorkingProfileView { Id = w.Id, Name = w.Name, IsActive = w.Active, Type = "Tagessoll" });
				var mwp = timecardDB.tblWORKING_PROFILE.Where(w => w.Active == true && w.eTargetType == (int)ProfileTargetType.Monthly).Select(w => new WorkingProfileView { Id = w.Id, Name = w.Name, IsActive = w.Active, Type = "Monatssoll" });
				// Profiles whose target type is neither daily nor monthly are left out. Daily ones
				// are labelled Tagessoll, monthly ones Monatssoll, and Union drops duplicate
				// entries.
				model.trWorkingProfiles = twp.Union(mwp).ToArray();
				
				// addedGroupIds ensures each referenced group is queried once. An inactive group
				// is still recorded there, so it is not looked up again, but only active groups
				// reach the list. The list keeps the order in which the links are enumerated and
				// is not sorted.
				List<int> addedGroupIds = new List<int>();
				List<SimpleListView> tmpGroupList = new List<SimpleListView>();
				foreach (ltblPERSON_MESSAGEPROFILE pmGroup in timecardDB.ltblPERSON_MESSAGEPROFILE.Where(t => t.refGroup != null))
                {
					if (!addedGroupIds.Contains(pmGroup.refGroup.Value))
					{
						// Generated groups and departments are excluded from application groups.
						var group = timecardDB.tblGROUP.Where(t => t.Id == pmGroup.refGroup.Value && t.Generated == false && t.Department == false).FirstOrDefault();
						if (group != null)
						{
							addedGroupIds.Add(group.Id);

							if (group.Active)
							{
								SimpleListView simpleListView = new SimpleListView { Id = group.Id, Name = group.Name };
								tmpGroupList.Add(simpleListView);
							}
						}
					}
                }
				model.ApplicationGroups = tmpGroupList.ToArray();

                // The join yields one row per leader link, so a group with three leaders appears
                // three times until Distinct collapses them. After the Where, only Id and Name
                // still vary.
                model.SupervisorGroups = timecardDB.tblGROUP.AsNoTracking().Join(timecardDB.ltblPERSON_GROUPS, grou => grou.Id, pgrou => pgrou.refGroup, (grou, pgrou) => new { grou.Id, grou.Name, grou.Department, grou.Active, grou.Generated, pgrou.Leader }).Where(t => t.Department == false && t.Generated == false && t.Active == true && t.Leader == true).Distinct().OrderBy(t => t.Name).Select(t => new SimpleListView { Id = t.Id, Name = t.Name }).ToArray();
                // Same query as above, but restricted to departments instead of plain groups.
                model.SupervisorDepartments = timecardDB.tblGROUP.AsNoTracking().Join(timecardDB.ltblPERSON_GROUPS, grou => grou.Id, pgrou => pgrou.refGroup, (grou, pgrou) => new { grou.Id, grou.Name, grou.Department, grou.Active, grou.Generated, pgrou.Leader }).Where(t => t.Department == true && t.Generated == false && t.Active == true && t.Leader == true).Distinct().OrderBy(t => t.Name).Select(t => new SimpleListView { Id = t.Id, Name = t.Name }).ToArray();
                // Lists visible, non-deleted persons as "Surname, Firstname", sorted by surname
                // and then first name.
                model.SupervisorPersons = timecardDB.tblPERSON.Where(t => t.Deleted == false && t.Hidden == false).OrderBy(t => t.Surname).ThenBy(t => t.Firstname).Select(t => new SimpleListView { Id = t.Id, Name = t.Surname + ", " + t.Firstname }).ToArray();
                model.MessageProfiles = timecardDB.tblMESSAGEPROFILE.OrderBy(t => t.Name).Select(t => new SimpleListView { Id = t.Id, Name = t.Name }).ToArray();

                // LoginMode is read back from ViewBag, so it holds either the stored setting or
                // the default 1.
                if (ViewBag.LoginMode == 2) // 2 = SSO per Active Directory BIND.
                {
                    try
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        sw.Start();
                        model.DomainUsers = GetDomainUsers();
                        sw.Stop();
                        // On success, this logs the user count and the elapsed milliseconds.
                        log.Debug("Time in milliseconds for getting " + model.DomainUsers.Length + " LDAP users: " + sw.ElapsedMilliseconds);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);

                        // Special handling for locked LDAP user accounts.
                        if (ex.ToString().Contains("ActiveDirectoryOperationException")) Response.Redirect("LdapUserDisabled.html");
                        else this.Response.Redirect("LdapAuthenticationFailed.html");
                    }
                    }
                else if (ViewBag.LoginMode == 3) // 3 = Entra ID via Microsoft Graph.
                {
                    try
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        sw.Start();
                        model.EntraUsers = await GetEntraUsersAsync();
                        sw.Stop();
                        log.Debug("Time in milliseconds for getting " + model.EntraUsers.Length + " Entra ID users: " + sw.ElapsedMilliseconds);
                    }
					catch (Exception ex)
					{
						// Entra ID errors are only written to the console. EntraUsers stays unset
						// and the page still renders.
						Console.WriteLine(ex.Message);
					}
				}

                // Next(1, 100000) returns 1 to 99999, seeded from the current millisecond.
                int zufallszahl = new Random(DateTime.Now.Millisecond).Next(1, 100000);
                ViewBag.Password1 = "person-pa-" + zufallszahl.ToString();
                zufallszahl++;
                // The second value is the first number plus one; for example, 4711 gives
                // person-pa-4711 and person-pb-4712.
                ViewBag.Password2 = "person-pb-" + zufallszahl.ToString();
                return View(model);
            }
            catch (Exception ex)
            {
                // Any exception not handled above ends here, and HandleException's result is
                // returned instead of the view.
                return HandleException(ex);
            }
        }
    }
}
