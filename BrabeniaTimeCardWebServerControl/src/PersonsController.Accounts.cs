/*
 * Handles the account lifecycle of persons: deleting them, hiding them by marking them inactive
 * (optionally removing their licenses and user account), reactivating them and unlocking them.
 * Each of these actions returns an ErrorResultView serialized as JSON, with Code 0 on success and
 * a distinct number for each refused case. The changing actions share a guard sequence: a fixed-id
 * check, a lookup through tblPERSON.Find, DbHelper.IsUserLocked, then a comparison with the
 * contact person id stored in the settings. The file also serves username history and login data
 * to DevExtreme grids, and builds name lists from the membership provider, the current person's
 * stored Entra name or Microsoft Graph. All database work goes through the shared timecardDB
 * context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Brabenia.TimeCard.EntityFramework;
using Newtonsoft.Json;
using Brabenia.TimeCard.WebServer.Models;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using System.Threading.Tasks;
using Azure.Identity;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.WebServer.Data.Models;
using Operation = Brabenia.TimeCard.WebServer.Security.Operation;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public partial class PersonsController : TcDbController
    {
        #region *** Delete ***
        /// <summary>
        /// Refusals are checked before anything is changed, and each returns early with its own
        /// code: 11 for Id 1, 13 for the caller's own person, 12 when no row is found, 88 when
        /// locked and 79 for the configured contact person. The stored procedure runs only when
        /// every check passes.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.CoreData_Person, Operations = Operation.Delete)]
        public ActionResult Delete(int Id)
        {
            // This starts as the success result; each guard overwrites Code and Text and returns,
            // so the default text is sent only after uspDeletePerson was reached.
            var result = new ErrorResultView()
            {
                Code = 0,
                Text = "Person ist nun gelöscht.",
            };

            if (Id == 1)
            {
                result.Code = 11;
                result.Text = "Der Administrator kann nicht gelöscht werden.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // Compares against the person id of the signed-in user, so nobody can delete the
            // record they are signed in as.
            if (Id == DbHelper.GetCurrentPersonId(timecardDB))
            {
                result.Code = 13;
                result.Text = "Sie können nicht sich selbst löschen.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // Find looks the person up by primary key; null means the id no longer matches a row,
            // which is answered with code 12.
            var person = timecardDB.tblPERSON.Find(Id);
            if (person == null)
            {
                result.Code = 12;
                result.Text = "Zu löschende Person wurde nicht mehr gefunden.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // A locked person's master data may not be changed, so deletion stops here with code
            // 88.
            if (DbHelper.IsUserLocked(timecardDB, Id))
            {
                result.Code = 88;
                result.Text = "Die Stammdaten dieser Person können nicht verändert werden.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // Überprüfen, ob die Person die Kontaktperson einer Firma ist
            var keyContactPersonId = timecardDB.viewSettingsKeyname.Select(t => t.KeyContactPersonId).First();
            // The settings key name comes from a view, then the matching settings row is read; its
            // IntValue holds the contact person's id. If IntValue is empty, no contact restriction
            // applies.
            var setting = timecardDB.tblSETTINGS.Where(t => t.Key == keyContactPersonId).First();
            if (setting != null)
            {
                if (setting.IntValue.HasValue)
                {
                    int contactId = setting.IntValue.Value;
                    // Example: if the setting's IntValue is 42 and Id is 42, the delete is refused
                    // with code 79.
                    if (person.Id == contactId)
                    {
                        result.Code = 79;
                        result.Text = "Die Kontaktperson darf nicht gelöscht werden. Bitte wählen Sie zunächst in den Registrierungsdaten eine andere Person als Kontaktperson aus oder wenden Sie sich an den Systemadministrator.";
                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }
                }
            }

            // The removal itself is done by the database procedure; the loaded entity is used only
            // for the checks above.
            timecardDB.uspDeletePerson(Id);

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }
        #endregion

        #region *** Hide ***
        /// <summary>
        /// Hide is a soft delete guarded like Delete, but without the self check and with code 78
        /// for the contact person. It is also blocked when
        /// GetSupervisorAndLeaderListForPersonInternal reports code 28 for a dependent evaluation
        /// recipient. It requires the Delete operation right.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.CoreData_Person, Operations = Operation.Delete)]
        public ActionResult Hide(int Id, bool RemoveLicense)
        {
            var result = new ErrorResultView()
            {
                Code = 0,
                Text = "Person ist nun inaktiv.",
            };

            if (Id == 1)
            {
                result.Code = 11;
                result.Text = "Der Administrator kann nicht inaktiviert werden.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            var person = timecardDB.tblPERSON.Find(Id);
            if (person == null)
            {
                result.Code = 12;
                result.Text = "Die zu inaktivierende Person wurde nicht mehr gefunden.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            if (DbHelper.IsUserLocked(timecardDB, Id))
            {
                result.Code = 88;
                result.Text = "Die Stammdaten dieser Person können nicht verändert werden.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // Überprüfen, ob die Person die Kontaktperson einer Firma ist
            var keyContactPersonId = timecardDB.viewSettingsKeyname.Select<viewSettingsKeyname, string>(t => t.KeyContactPersonId).First();
            var setting = timecardDB.tblSETTINGS.Where(t => t.Key == keyContactPersonId).First();
            if (setting != null)
            {
                if (setting.IntValue.HasValue)
                {
                    int contactId = setting.IntValue.Value;
                    if (person.Id == contactId)
                    {
                        result.Code = 78;
                        result.Text = "Die Kontaktperson darf nicht inaktiviert werden. Bitte wählen Sie zunächst in den Registrierungsdaten eine andere Person als Kontaktperson aus oder wenden Sie sich an den Systemadministrator.";
                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }
                }
            }

            // Überprüfen des abhängigen Evaluierungsempfängers
            var hidePersonNotPossible = GetSupervisorAndLeaderListForPersonInternal(Id);
            // The helper's result is cast to ErrorResultView. Only code 28 blocks hiding; a null
            // or any other code lets the method continue.
            if (hidePersonNotPossible != null)
            {
                if (((ErrorResultView)hidePersonNotPossible).Code == 28)
                {
                    return Content(JsonConvert.SerializeObject(hidePersonNotPossible), "application/json");
                }
            }

            // Nur Flag auf Deleted setzen
            person.Deleted = true;

            // Deletion der personenabhängigen Lizenzen
            var emp = person.tblEMPLOYEE.FirstOrDefault();
            // License flags are cleared only when RemoveLicense is set. Otherwise the person is
            // hidden but keeps the flags, and Activate later restores the person with them
            // unchanged. Only the first employee row is affected.
            if (emp != null && RemoveLicense)
            {
                emp.UseEmployeeLicense = false;
                emp.UseEAULicense = false;
                emp.UseESCalendarLicense = false;
                emp.UseESARLicense = false;
            }

            // As with the employee row, only the first access-control row has its license flag
            // cleared.
            var ac = person.tblAC_PERSON.FirstOrDefault();
            if (ac != null && RemoveLicense)
            {
                ac.UseACLicense = false;
            }

            // The user id is read before saving. DefaultIfEmpty(0) yields 0 when the person has no
            // user, which skips the uspDeleteUser call below.
            var userId = person.tblUSER.Select(t => t.Id).DefaultIfEmpty<int>(0).FirstOrDefault();
            // The Deleted flag and the license changes are persisted in one save; the result
            // object and error text are passed in so the save can report into the same response.
            DbHelper.SaveChanges(timecardDB, result, "Fehler beim inaktivieren der Person", true);

            // The user account is deleted after the save, and only when license removal was
            // requested and a user exists.
            if (userId > 0 && RemoveLicense)
            {
                timecardDB.uspDeleteUser(userId);
            }

            // The Id is echoed back so the client can match the response to the affected row.
            result.Id = Id;
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }
        #endregion

        # region *** Activate ***
        /// <summary>
        /// Activate reverses Hide only by clearing Deleted. There are no id-1 or contact checks,
        /// cleared license flags stay cleared, and a user removed through uspDeleteUser is not
        /// recreated here.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.CoreData_Person, Operations = Operation.Delete)]
        public ActionResult Activate(int Id)
        {
            var result = new ErrorResultView()
            {
                Code = 0,
                Text = "Person ist nun aktiviert.",
            };

            var person = timecardDB.tblPERSON.Find(Id);
            if (person == null)
            {
                result.Code = 12;
                result.Text = "Zu aktivierende Person wurde nicht mehr gefunden.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            if (DbHelper.IsUserLocked(timecardDB, Id))
            {
                result.Code = 88;
                result.Text = "Die Stammdaten dieser Person können nicht verändert werden.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            person.Deleted = false;
            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Aktivieren der Person", true);
            result.Id = Id;
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }
        #endregion

        # region *** Account unlock ***
        /// <summary>
        /// Needs the Update right; the Id goes to uspUnlockUser without any lookup of the person,
        /// so only the lock check guards it.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.CoreData_Person, Operations = Operation.Update)]
        public ActionResult UnlockAccount(int Id)
        {
            var result = new ErrorResultView()
            {
                Code = 0,
                Text = "Das Benutzerkonto wurde entsperrt.",
            };

            if (DbHelper.IsUserLocked(timecardDB, Id))
            {
                result.Code = 88;
                result.Text = "Die Stammdaten dieser Person können nicht verändert werden.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            timecardDB.uspUnlockUser(Id);
            result.Id = Id;
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }
        #endregion

        #region *** GetUsernameHistory, GetLoginData ***
        /// <summary>
        /// Returns former usernames and the current one as a single list sorted by From. The
        /// caller's rights, read from the session's Webclient, decide which persons they may see; a
        /// null id yields an empty list.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.CoreData_Person, Operations = Operation.Read)]
        public ActionResult GetUsernameHistory(DataSourceLoadOptions loadOptions, int? id)
        {
            var list = new List<UsernameHistoryView>();
            if (id != null)
            {
                Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
                bool canUse = webclient.IsFunctionAllowed(Function.CoreData_Person, Operation.UPDATE_UsernameHistory);
                bool canAdministrate = webclient.IsFunctionAllowed(Function.CoreData_Person, Operation.ADMINISTRATE_UsernameHistory);
                var users = DbHelper.GetAllowedPersons(timecardDB, canUse, canAdministrate, true);
                // Ids of 0 or below skip the rights check; any positive id outside the allowed
                // persons throws.
                if (!users.Contains(id.Value) && id.Value > 0)
                {
                    throw new Exception("Sie haben keine Rechte die Benutzername Historie dieser Person anzusehen.");
                }

                var person = timecardDB.tblPERSON.Where(t => t.Id == id.Value).FirstOrDefault();
                if (person != null)
                {
                    var user = person.tblUSER.FirstOrDefault();
                    if (user != null)
                    {
                        foreach (var u in user.tblUSER_HISTORY)
                        {
                            // Negating history ids keeps them apart from the current entry's user
                            // id in the combined list. For example, history row 7 becomes -7,
                            // while a user with Id 7 stays 7.
                            var view = new UsernameHistoryView()
                            {
                                Id = -u.Id,
                                From = u.ValidFrom,
                                To = u.ValidTo,
                                Name = u.UserName,
                            };
                            list.Add(view);
                        }

                        // The current name is added last and left without To, so it reads as still
                        // valid, unlike the history rows.
                        var view2 = new UsernameHistoryView()
                        {
                            Id = user.Id,
                            From = user.ValidFrom,
                            Name = user.UserName,
                        };
                        list.Add(view2);
                    }
                }
            }

            // Sorting by From happens before DataSourceLoader applies the grid's paging, filtering
            // and any further sorting.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(list.OrderBy(t => t.From), loadOptions)), "application/json");
        }

        [HttpGet]
        public ActionResult GetLoginData()
        {
            // Only the first row of the view is returned; an empty view serializes as JSON null.
            var data = timecardDB.viewLOGINDATA.FirstOrDefault();
            return Content(JsonConvert.SerializeObject(data), "application/json");
        }
        #endregion

        #region *** GetDomainUsers ***
        /// <summary>
        /// Lists membership-provider users after an "Auswählen..." placeholder with Id 0, numbering
        /// them 1, 2, 3 in enumeration order, so the ids are positions rather than stored keys.
        /// With no users, the array is empty and has no placeholder. On any exception, a single
        /// "Keine Verbindung zu LDAP" entry with Id 0 is returned and the message is logged at
        /// debug level.
        /// </summary>
        public SimpleListView[] GetDomainUsers()
        {
            var usernames = new List<SimpleListView>();

            try
            {
                var users = System.Web.Security.Membership.GetAllUsers();
                if (users.Count > 0)
                {
                    var item = new SimpleListView();
                    item.Name = "Auswählen...";
                    item.Id = 0;
                    usernames.Add(item);
                    var i = 1;
                    foreach (System.Web.Security.MembershipUser pic in users)
                    {
                        var item2 = new SimpleListView();
                        item2.Name = pic.UserName;
                        item2.Id = i;
                        usernames.Add(item2);
                        i++;
                    }
                }
            }
            catch (Exception e)
            {
                var item = new SimpleListView();
                item.Name = "Keine Verbindung zu LDAP";
                item.Id = 0;
                usernames.Add(item);
                log.Debug("LDAP connection: " + e.Message);
            }

            return usernames.ToArray();
        }

        /// <summary>
        /// Builds the placeholder and, if the current person's user row has a non-empty
        /// EntraUserName, adds that name with Id 1. Exceptions are swallowed, so the caller gets
        /// whatever was added before the failure.
        /// </summary>
        private SimpleListView[] GetAzureUserlistFromDB()
        {
            var usernames = new List<SimpleListView>();

            try
            {
                int personId = DbHelper.GetCurrentPersonId(timecardDB);
                tblUSER userDetails = null;
                userDetails = timecardDB.tblUSER.Where(t => t.refPerson == personId).FirstOrDefault();

                var item = new SimpleListView();
                item.Name = "Auswählen...";
                item.Id = 0;
                usernames.Add(item);

                if (userDetails != null)
                {
                    if (!string.IsNullOrEmpty(userDetails.EntraUserName))
                    {
                        var item2 = new SimpleListView();
                        item2.Name = userDetails.EntraUserName;
                        item2.Id = 1;
                        usernames.Add(item2);
                    }
                }
            }
            catch (Exception)
            {
            }

            return usernames.ToArray();
        }

        /// <summary>
        /// Reads the app id and secret through key names from the settings view, and the tenant
        /// from a fixed key; a missing setting leaves an empty string. The credential and Graph
        /// client use these values, the first page of users is fetched, and PageIterator collects
        /// every page. Any failure ends in a single "Keine Verbindung zu Entra ID" entry with Id 0.
        /// </summary>
        public async Task<SimpleListView[]> GetEntraUsersAsync()
        {
            var usernames = new List<SimpleListView>();

            try
            {
                // The .default scope asks Microsoft Graph for the application permissions
                // configured for the app, as client-credential flows require.
                var userScopes = new[] { "https://graph.microsoft.com/.default" };

                var aadClientId = "";
                var aadClientSecret = "";
                var aadTenantId = "";

                var keyAzureAppID = this.timecardDB.viewSettingsKeyname.FirstOrDefault().KeyEntraAppId;
                var appId = this.timecardDB.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyAzureAppID));
                if (appId != null)
                {
                    aadClientId = appId.StringValue;
                }

                var keyAzureAppSecret = this.timecardDB.viewSettingsKeyname.FirstOrDefault().KeyEntraAppSecret;
                var appSecret = this.timecardDB.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyAzureAppSecret));
                if (appSecret != null)
                {
                    aadClientSecret = appSecret.StringValue;
                }

                var keyAzureTenantID = "timecard.winauth.entratenant";
                var tenantId = this.timecardDB.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyAzureTenantID));
                if (tenantId != null)
                {
                    aadTenantId = tenantId.StringValue;
                }

                var options = new ClientSecretCredentialOptions
                {
                    AuthorityHost = AzureAuthorityHosts.AzurePublicCloud
                };
                var tokenCredential = new ClientSecretCredential(aadTenantId, aadClientId, aadClientSecret, options);

                var graphClient = new GraphServiceClient(tokenCredential, userScopes);
                Exception exc = null;
                // The first page is fetched on a thread-pool task. Its exception is logged as
                // fatal with the full serialized exception and stored in exc instead of being
                // thrown.
                UserCollectionResponse result = Task.Run(async () =>
                {
                    try
                    {
                        return await graphClient.Users.GetAsync();
                    }
                    catch (Exception ex)
                    {
                        log.Fatal("Error getting entry users: " + JsonConvert.SerializeObject(ex));
                        exc = ex;
                        return null;
                    }
                }).Result;

                var userList = new List<User>();
                // The callback returns true so iteration goes on through every page, and it
                // appends each user to userList.
                var pageIterator = PageIterator<User, UserCollectionResponse>.CreatePageIterator(
                    graphClient,
                    result,
                    // Callback executed for each item in
                    // the collection
                    (user) =>
                    {
                        userList.Add(user);
                        return true;
                    }
                );
                await pageIterator.IterateAsync();

                // The stored first-request exception is rethrown here so the outer catch turns it
                // into the error entry.
                if (exc != null)
                {
                    throw exc;
                }


                var i = 1;
                foreach (User user in userList)
                {
                    var item2 = new SimpleListView();
                    // User principal names are lowercased and numbered from 1 in the order Graph
                    // returned them; unlike the other lists, no placeholder is added on success.
                    item2.Name = user.UserPrincipalName.ToLower();
                    item2.Id = i;
                    usernames.Add(item2);
                    i++;
                }
            }
            catch (Exception e)
            {
                var item = new SimpleListView();
                item.Name = "Keine Verbindung zu Entra ID";
                item.Id = 0;
                usernames.Add(item);
                log.Debug("Entra ID connection: " + e.Message);
            }

            return usernames.ToArray();
        }
        #endregion

        #region *** GetTrecGroups ***
        [HttpGet]
        public ActionResult GetTrecGroups(DataSourceLoadOptions loadOptions)
        {
            var groups = new List<SimpleListView>();
            // Only active groups with exactly one TREC profile are selected; the filter, name
            // ordering and projection run in the database query before DataSourceLoader applies
            // the grid options.
            groups.AddRange(timecardDB.tblGROUP.Where(t => t.Active && t.tblTREC_PROFILE.Count == 1).OrderBy(t => t.Name)
                                        .Select(t => new SimpleListView
                                        {
                                            Id = t.Id,
                                            Name = t.Name,
                                        }).ToList());
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(groups, loadOptions)), "application/json");
        }
        #endregion
    }
}
