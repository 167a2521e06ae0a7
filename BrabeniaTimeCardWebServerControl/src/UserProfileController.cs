/*
 * Serves the user-profile administration page and its JSON endpoints, and lets a logged-in user
 * step up to an elevated profile with a time-based one-time password. Each action uses the
 * database context timecardDB inherited from TcDbController. Where needed, it also uses the
 * Webclient object kept in session under "Webclient", whose IsFunctionAllowed, Elevated and
 * rightsManager hold the caller's current rights. GetDetails and Update form a round trip in which
 * AllowedUsers packs two booleans into bits 1 and 2, in the same way in both directions. Elevate
 * shows the token page, TOTP checks the token and rebuilds the rights manager with elevated
 * rights, and Degrade rebuilds it without them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Newtonsoft.Json;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Brabenia.TimeCard.Core.Totp;
using Brabenia.TimeCard.UserProfile;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// The class-level attributes apply to every action below; the per-action
    /// TcUserAuthorizationFilter attributes add checks for a specific function and operation on top
    /// of them.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class UserProfileController : TcDbController
    {
        [TcUserAuthorizationFilter(Function = Function.UserProfiles, Operations = Operation.View)]
        public ActionResult Index()
        {
            ViewBag.PageName = "Benutzerprofile";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            // The session Webclient holds the caller's rights; the three flags let the view offer
            // only the edit operations the caller may use.
            Webclient tcClient = HttpContext.Session["Webclient"] as Webclient;
            ViewBag.IsInsertAllowed = tcClient.IsFunctionAllowed(Function.UserProfiles, Operation.Insert);
            ViewBag.IsUpdateAllowed = tcClient.IsFunctionAllowed(Function.UserProfiles, Operation.Update);
            ViewBag.IsDeleteAllowed = tcClient.IsFunctionAllowed(Function.UserProfiles, Operation.Delete);
            ViewBag.VersionProfile = TcCore.utils.Versioning.Version3;
            ViewBag.Magic = "B4A1540A-F836-4DB9-A065-B731B2D7B28A";
            // The page starts with Id -1, the same value GetDetails returns when no stored profile
            // identity applies and for which Update's Find finds no row.
            ViewBag.Id = -1;
            ViewBag.UserProfileId = 1;
            return View();
        }

        [TcUserAuthorizationFilter(Function = Function.UserProfiles, Operations = Operation.View)]
        [HttpGet]
        public ActionResult GetUserProfiles(DataSourceLoadOptions loadOptions, bool? elevated)
        {
            // When elevated is true, a placeholder entry with Id -1 is put first so that a picker
            // can offer it next to the real profiles.
            List<UserProfileView> userprofiles = new List<UserProfileView>();
            if (elevated.HasValue && elevated.Value)
            {
                userprofiles.Add(new UserProfileView { Id = -1, Name = "- nicht verfügbar -", Description = string.Empty });
            }
            // The rows are materialised with ToList before DataSourceLoader applies the client's
            // paging, sorting and filtering from loadOptions, so these run in memory over the full
            // list, placeholder included.
            userprofiles.AddRange(
                timecardDB.tblUSERPROFILE.Select(t => new UserProfileView { Id = t.Id, Name = t.Name, Description = t.Description })
                    .ToList());
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(userprofiles, loadOptions)), "application/json");
        }

        /// <summary>
        /// Same as GetUserProfiles, but each entry carries only Id and Name.
        /// </summary>
        public ActionResult GetUserProfilesSimple(DataSourceLoadOptions loadOptions, bool? elevated)
        {
            List<SimpleListView> userprofiles = new List<SimpleListView>();
            if (elevated.HasValue && elevated.Value)
            {
                userprofiles.Add(new SimpleListView { Id = -1, Name = "- nicht verfügbar -" });
            }
            userprofiles.AddRange(
                timecardDB.tblUSERPROFILE.Select(t => new SimpleListView { Id = t.Id, Name = t.Name })
                    .ToList());
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(userprofiles, loadOptions)), "application/json");
        }

        [HttpGet]
        public ActionResult GetDetails(int Id)
        {
            // Reading is allowed with the View right on user profiles, or when Id equals the
            // standard or elevated profile of the user in the first viewLOGINDATA row; otherwise
            // the exception ends the request.
            Webclient tcClient = HttpContext.Session["Webclient"] as Webclient;
            bool allowed = tcClient.IsFunctionAllowed(Function.UserProfiles, Operation.View);
            bool ownprofile = false;
            var login = timecardDB.viewLOGINDATA.FirstOrDefault();
            if (login != null)
            {
                int userId = login.UserId;
                var user = timecardDB.tblUSER.Where(t => t.Id == userId).FirstOrDefault();
                if (user != null)
                {
                    if (user.refUserProfile != null && user.refUserProfile.Value == Id)
                    {
                        ownprofile = true;
                    }
                    if (user.refUserProfileElevated != null && user.refUserProfileElevated.Value == Id)
                    {
                        ownprofile = true;
                    }
                }
            }
            if (allowed == false && ownprofile == false)
            {
                throw new System.Exception("Sie haben keine Rechte andere als das eigene Benutzerprofil zu lesen.");
            }

            // Functions with these numbers are left out of the result, as are functions whose
            // LicenceType is outside 0 to 3.
            List<int> notUsed = new List<int> {
                102, 103, 104, 105, 106, 107, 120, 200, 300, 301, 350, 302,
                320, 321, 330, 332, 340, 400, 410, 420, 440, 999, 500 };

            // Defaults returned when nothing better is found: Id -1, empty texts, no functions,
            // not used, not own.
            UserProfileDetailsView res = new UserProfileDetailsView
            {
                Id = -1,
                Name = string.Empty,
                Description = string.Empty,
                Functions = null,
                IsUsed = false,
                IsOwnProfile = false
            };

            bool empty = false;

            // Id 0 asks for a blank set of rights. The first profile is loaded only so that the
            // loop below runs, and empty keeps every flag false. For example, if the first profile
            // has Id 3, Id becomes -3 and empty is true. With no profile at all, the defaults are
            // returned with Functions null.
            if (Id == 0)
            {
                var prf = timecardDB.tblUSERPROFILE.FirstOrDefault();
                if (prf == null)
                {
                    return Content(JsonConvert.SerializeObject(res), "application/json");
                }
                Id = -prf.Id;
                empty = true;
            }

            // A negative Id loads the rights of profile -Id but leaves Id -1 and empty texts in
            // the result, so the client gets those rights without the source's identity; for Id
            // -5, IdSelect is 5.
            int IdSelect = Id;

            if (Id < 0)
            {
                IdSelect = -Id;
            }

            // Function 219 gets SortOrder 212.5, so after the ordering below it lands after number
            // 212 and before 213 instead of at its own number.
            var functions = timecardDB.tblFUNCTION.AsNoTracking().OrderBy(t => t.No).Where(t => (t.LicenceType == 0 || t.LicenceType == 1 || t.LicenceType == 2 | t.LicenceType == 3) && !notUsed.Contains(t.No)).Select(t => new UserProfileFunction
            {
                No = t.No,
                SortOrder = t.No == 219 ? 212.5f : t.No,
                LicenceType = t.LicenceType,
                UseType = t.UseType,
                ClassType = t.ClassType
            });
            // The query runs here; the array elements are the objects filled in by the loop below
            // and then serialised.
            res.Functions = functions.OrderBy(t => t.SortOrder).ToArray();

            var userprofile = timecardDB.tblUSERPROFILE.AsNoTracking().Where(t => t.Id == IdSelect).FirstOrDefault();
            if (userprofile != null)
            {
                if (Id > 0)
                {
                    res.Id = Id;
                    res.Name = userprofile.Name;
                    res.Description = userprofile.Description;
                }
                // Every flag is reset first, so a function without an assignment row, or any
                // function when empty is true, comes back with no rights and AllowedUsers 0.
                foreach (var f in res.Functions)
                {
                    f.AllowedUsers = 0;
                    f.CanInsert = false;
                    f.CanUpdate = false;
                    f.CanDelete = false;
                    f.CanSelect = false;
                    var assigned = userprofile.ltblUSERPROFILE_FUNCTION.Where(t => t.refFunction == f.No).FirstOrDefault();
                    if (assigned != null && empty == false)
                    {
                        if (assigned.CanInsert.HasValue)
                        {
                            f.CanInsert = assigned.CanInsert.Value;
                        }
                        if (assigned.CanUpdate.HasValue)
                        {
                            f.CanUpdate = assigned.CanUpdate.Value;
                        }
                        if (assigned.CanDelete.HasValue)
                        {
                            f.CanDelete = assigned.CanDelete.Value;
                        }
                        if (assigned.CanSelect.HasValue)
                        {
                            f.CanSelect = assigned.CanSelect.Value;
                        }
                        // AllowedUsers packs two flags: 1 for OnlySelfEntries and 2 for
                        // OnlyInferiorEntries, so both set give 3; Update decodes the same bits.
                        if (assigned.OnlySelfEntries)
                        {
                            f.AllowedUsers += 1;
                        }
                        if (assigned.OnlyInferiorEntries)
                        {
                            f.AllowedUsers += 2;
                        }
                    }
                }
                // Usage and ownership are computed only for a positive Id. IsUsed is true when any
                // user references the profile. IsOwnProfile compares the profile with the standard
                // or elevated profile of the current person's user, but only when that user has a
                // standard profile.
                if (Id > 0)
                {
                    res.IsUsed = userprofile.tblUSER.Count() > 0;
                    int personId = DbHelper.GetCurrentPersonId(timecardDB);
                    var user = timecardDB.tblUSER.Where(t => t.refPerson == personId).FirstOrDefault();
                    if (user != null)
                    {
                        if (user.refUserProfile != null)
                        {
                            if (user.refUserProfile.Value == Id || user.refUserProfileElevated == Id)
                            {
                                res.IsOwnProfile = true;
                            }
                        }
                    }
                }
            }

            return Content(JsonConvert.SerializeObject(res), "application/json");
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.UserProfiles, Operations = Operation.Insert | Operation.Update)]
        public ActionResult Update(UserProfileDetailsView userProfileDetails)
        {
            // Each validation step returns early with its own Code and German message; Code 0 with
            // the success text stands for a successful change.
            ErrorResultView res = new ErrorResultView
            {
                Code = 0,
                Text = "Das ausgewählte Benutzerprofil wurde geändert.",
                Id = userProfileDetails.Id
            };

            // Codes 11, 12 and 15 cover an empty name, a name over 150 characters and a
            // description over 200; a null description is accepted.
            if (string.IsNullOrEmpty(userProfileDetails.Name))
            {
                res.Code = 11;
                res.Text = "Die Bezeichnung des Benutzerprofils darf nicht leer sein.";
                return Content(JsonConvert.SerializeObject(res), "application/json");
            }

            if (userProfileDetails.Name.Length > 150)
            {
                res.Code = 12;
                res.Text = "Die Bezeichnung des Benutzerprofils darf höchstens 150 Zeichen lang sein.";
                return Content(JsonConvert.SerializeObject(res), "application/json");
            }

            if (userProfileDetails.Description != null)
            {
                if (userProfileDetails.Description.Length > 200)
                {
                    res.Code = 15;
                    res.Text = "Die Beschreibung des Benutzerprofils darf höchstens 200 Zeichen lang sein.";
                    return Content(JsonConvert.SerializeObject(res), "application/json");
                }
            }

            // Names must be unique among all other profiles. The name is HTML-encoded because the
            // message embeds it inside markup.
            if (timecardDB.tblUSERPROFILE.AsNoTracking().Where(t => t.Name == userProfileDetails.Name && t.Id != userProfileDetails.Id).Any())
            {
                res.Code = 18;
                res.Text = "Ein Benutzerprofil mit der Bezeichnung <i>" + System.Web.HttpUtility.HtmlEncode(userProfileDetails.Name) + "</i> existiert bereits. Ein Import mit der gleichen Bezeichnung ist nicht möglich.";
                return Content(JsonConvert.SerializeObject(res), "application/json");
            }

            // Code 16 stops callers from changing their own standard or elevated profile; the
            // check runs only when their user has a standard profile.
            int personId = DbHelper.GetCurrentPersonId(timecardDB);
            var user = timecardDB.tblUSER.Where(t => t.refPerson == personId).FirstOrDefault();
            if (user != null)
            {
                if (user.refUserProfile != null)
                {
                    if (user.refUserProfile.Value == userProfileDetails.Id || user.refUserProfileElevated == userProfileDetails.Id)
                    {
                        res.Code = 16;
                        res.Text = "Das eigene Benutzerprofil kann nicht geändert werden.";
                        return Content(JsonConvert.SerializeObject(res), "application/json");
                    }
                }
            }

            // Find returns null for an Id with no row, such as -1 for a new or copied profile, and
            // a new entity is added; otherwise the tracked row is changed in place.
            var userprofile = timecardDB.tblUSERPROFILE.Find(userProfileDetails.Id);
            if (userprofile == null)
            {
                userprofile = new EntityFramework.tblUSERPROFILE();
                timecardDB.tblUSERPROFILE.Add(userprofile);
                res.Text = "Das Benutzerprofil wurde hinzugefügt";
            }
            userprofile.Name = userProfileDetails.Name;
            userprofile.Description = userProfileDetails.Description;

            // Without a Changes list, every submitted function is written and missing assignment
            // rows are created; with one, only the functions listed in it are written.
            if (userProfileDetails.Changes == null || userProfileDetails.Changes.Count() == 0)
            {
                var assigned = userprofile.ltblUSERPROFILE_FUNCTION.ToList();
                foreach (var profileFunction in userProfileDetails.Functions)
                {
                    var change = assigned.Where(t => t.refFunction == profileFunction.No).FirstOrDefault();
                    if (change == null)
                    {
                        change = new EntityFramework.ltblUSERPROFILE_FUNCTION
                        {
                            refFunction = profileFunction.No
                        };
                        userprofile.ltblUSERPROFILE_FUNCTION.Add(change);
                    }
                    change.CanInsert = profileFunction.CanInsert;
                    change.CanUpdate = profileFunction.CanUpdate;
                    change.CanDelete = profileFunction.CanDelete;
                    change.CanSelect = profileFunction.CanSelect;
                    // Bit 1 of AllowedUsers sets OnlySelfEntries and bit 2 sets
                    // OnlyInferiorEntries; for AllowedUsers 3 both become true, for 2 only the
                    // second.
                    change.OnlySelfEntries = (profileFunction.AllowedUsers & 1) != 0;
                    change.OnlyInferiorEntries = (profileFunction.AllowedUsers & 2) != 0;
                }
            }
            else
            {
                // Changes holds function numbers as strings, and entries that do not parse as int
                // are dropped. If none parse, no assignment row is touched, while name and
                // description are still saved.
                List<int> changesAsInt = new List<int>();
                foreach (string change in userProfileDetails.Changes)
                {
                    int iChange;
                    if (int.TryParse(change, out iChange))
                    {
                        changesAsInt.Add(iChange);
                    }
                }
                if (changesAsInt.Count > 0)
                {
                    var changedFunctions = userProfileDetails.Functions.Where(f => changesAsInt.Contains(f.No)).ToList();
                    // Only the assignment rows of changed functions are collected, so the lookup
                    // in the loop searches this short list.
                    var assigned = userprofile.ltblUSERPROFILE_FUNCTION.Where(t => changedFunctions.Any(cf => cf.No == t.refFunction)).ToList();
                    foreach (var profileFunction in changedFunctions)
                    {
                        var change = assigned.Where(t => t.refFunction == profileFunction.No).FirstOrDefault();
                        if (change == null)
                        {
                            change = new EntityFramework.ltblUSERPROFILE_FUNCTION
                            {
                                refFunction = profileFunction.No
                            };
                            userprofile.ltblUSERPROFILE_FUNCTION.Add(change);
                        }
                        change.CanInsert = profileFunction.CanInsert;
                        change.CanUpdate = profileFunction.CanUpdate;
                        change.CanDelete = profileFunction.CanDelete;
                        change.CanSelect = profileFunction.CanSelect;
                        change.OnlySelfEntries = (profileFunction.AllowedUsers & 1) != 0;
                        change.OnlyInferiorEntries = (profileFunction.AllowedUsers & 2) != 0;
                    }
                }
            }
            // The Id is read after DbHelper.SaveChanges, so for a newly added profile the response
            // carries the entity's Id as it stands after saving.
            DbHelper.SaveChanges(timecardDB, res, "Fehler beim Einfügen oder Ändern des Benutzerprofils");
            res.Id = userprofile.Id;
            return Content(JsonConvert.SerializeObject(res), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.UserProfiles, Operations = Operation.Delete)]
        [HttpGet]
        public ActionResult Delete(int Id)
        {
            ErrorResultView res = new ErrorResultView
            {
                Code = 0,
                Text = "Das ausgewählte Benutzerprofil wurde gelöscht."
            };

            // Code 10 means the profile no longer exists and Code 11 means a user still references
            // it; only an unused profile is marked Deleted and saved.
            var userprofile = timecardDB.tblUSERPROFILE.Find(Id);
            if (userprofile == null)
            {
                res.Code = 10;
                res.Text = "Zu löschende Benutzerprofil existiert nicht mehr.";
                return Content(JsonConvert.SerializeObject(res), "application/json");
            }

            if (userprofile.tblUSER.Any())
            {
                res.Code = 11;
                res.Text = "Zu löschende Benutzerprofil wird verwendet.";
                return Content(JsonConvert.SerializeObject(res), "application/json");
            }

            timecardDB.Entry(userprofile).State = System.Data.Entity.EntityState.Deleted;
            DbHelper.SaveChanges(timecardDB, res, "Fehler beim Löschen des Benutzerprofils");

            return Content(JsonConvert.SerializeObject(res), "application/json");
        }

        public ActionResult Elevate()
        {
            // The token page is shown only when the current person's user has a standard profile,
            // an existing elevated profile and a TOTP row with a non-empty secret; every other
            // case renders ElevateError with a matching message.
            ViewBag.PageName = UserProfile.UserProfile.ElevateTitle;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            int person_Id = DbHelper.GetCurrentPersonId(timecardDB);
            var user = timecardDB.tblUSER.Where(t => t.refPerson == person_Id).FirstOrDefault();
            if (user != null)
            {
                if (user.refUserProfile != null)
                {
                    if (user.refUserProfileElevated.HasValue && timecardDB.tblUSERPROFILE.Where(t => t.Id == user.refUserProfileElevated.Value).Any())
                    {
                        var tot = timecardDB.tblUSER_TOTP.Where(t=>t.refUser == user.Id).FirstOrDefault();
                        if (tot == null || string.IsNullOrEmpty(tot.Secret))
                        {
                            ViewBag.Error = UserProfile.UserProfile.NoTOTP;
                            return View("ElevateError");
                        }
                        // NextLogin is the earliest moment another token is accepted. After
                        // FailCounter failures the wait is 2^FailCounter seconds from LastLogin,
                        // so 3 failures give 8 seconds; with no failures it is now.
                        var nextLogin = DateTime.Now;
                        if (tot.LastLogin != null && tot.FailCounter > 0)
                        {
                            nextLogin = tot.LastLogin.Value.AddSeconds(Math.Pow(2, tot.FailCounter));
                        }
                        ViewBag.NextLogin = nextLogin.ToString("yyyy-MM-dd HH:mm:ss");
                        return View();
                    }
                }
            }

            ViewBag.Error = UserProfile.UserProfile.NoElevatedUserProfile;
            return View("ElevateError");
        }

        [HttpGet]
        public ActionResult TOTP(string token)
        {
            Webclient tcClient = HttpContext.Session["Webclient"] as Webclient;
            // Starts from Code 1 with the invalid-token text. Code 12 means no secret, Code 13
            // means the waiting period is still running, and Code 11 means no user, standard
            // profile or TOTP row; every path except success clears Elevated.
            ErrorResultView res = new ErrorResultView
            {
                Code = 1,
                Text = UserProfile.UserProfile.TokenInvalid
            };

            int personId = DbHelper.GetCurrentPersonId(timecardDB);
            var user = timecardDB.tblUSER.Where(t => t.refPerson == personId).FirstOrDefault();
            if (user != null)
            {
                if (user.refUserProfile != null)
                {
                    var tot = timecardDB.tblUSER_TOTP.Where(t => t.refUser == user.Id).FirstOrDefault();
                    if (tot != null)
                    {
                        string secret = tot.Secret;
                        if (string.IsNullOrEmpty(secret))
                        {
                            res.Code = 12;
                            res.Text = UserProfile.UserProfile.NoTOTP;
                            tcClient.Elevated = false;
                            return Content(JsonConvert.SerializeObject(res), "application/json");
                        }
                        // Same waiting rule as in Elevate: with FailCounter 4, tokens are refused
                        // with Code 13 until 16 seconds after LastLogin, and such a refusal
                        // changes neither FailCounter nor LastLogin.
                        if (tot.LastLogin != null && tot.FailCounter > 0)
                        {
                            DateTime nextLogin = tot.LastLogin.Value.AddSeconds(Math.Pow(2, tot.FailCounter));
                            if (DateTime.Now < nextLogin)
                            {
                                res.Code = 13;
                                res.Text = UserProfile.UserProfile.ElevateWait;
                                tcClient.Elevated = false;
                                return Content(JsonConvert.SerializeObject(res), "application/json");
                            }
                        }
                        // Tokens are accepted for the previous, current and next 30-second step,
                        // computed in UTC, to tolerate clock differences. A token equal to
                        // LastToken is rejected, so the token from the last successful check
                        // cannot be used again.
                        Totp totp = new Totp(secret, "timeCard");
                        string tokenBack = totp.At(DateTime.Now.AddSeconds(-30).ToUniversalTime());
                        string tokenThis = totp.At(DateTime.Now.ToUniversalTime());
                        string tokenNext = totp.At(DateTime.Now.AddSeconds(30).ToUniversalTime());
                        if ((token == tokenBack || token == tokenThis || token == tokenNext) && token != tot.LastToken)
                        {
                            res.Code = 0;
                            // Success resets the fail counter and stores the token. It also
                            // replaces the session's rights manager with one built with elevated
                            // rights, so later rights checks in this session use them.
                            tcClient.Elevated = true;
                            tot.FailCounter = 0;
                            tot.LastToken = token;
                            tcClient.rightsManager = new UserRightsManager();
                            string userName = timecardDB.tblUSER.Where(t => t.refPerson == personId).Select(t => t.UserName).First();
                            UserRightsManager.InitRightsManagerForPerson(timecardDB, tcClient.rightsManager, userName, personId, elevated: true);
                        }
                        else
                        {
                            // A failure raises FailCounter and returns the next allowed time as
                            // Text; after the second failure in a row, that is 4 seconds from now.
                            tot.FailCounter += 1;
                            tcClient.Elevated = false;
                            res.Code = 1;
                            DateTime nextLogin = DateTime.Now.AddSeconds(Math.Pow(2, tot.FailCounter));
                            res.Text = nextLogin.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        // LastLogin is set on both success and failure and is the base of the
                        // waiting period; the save then stores counter, token and time together.
                        tot.LastLogin = DateTime.Now;
                        DbHelper.SaveChanges(timecardDB, res, "Fehler beim Verwalten des Token");
                        return Content(JsonConvert.SerializeObject(res), "application/json");
                    }
                }
            }

            res.Code = 11;
            res.Text = UserProfile.UserProfile.NoElevatedUserProfile;
            tcClient.Elevated = false;
            return Content(JsonConvert.SerializeObject(res), "application/json");
        }

        public ActionResult Degrade()
        {
            Webclient tcClient = HttpContext.Session["Webclient"] as Webclient;
            // Elevation ends by clearing the flag and rebuilding the session's rights manager
            // without elevated rights; First throws if the current person has no user row.
            tcClient.Elevated = false;
            tcClient.rightsManager = new UserRightsManager();
            int personId = DbHelper.GetCurrentPersonId(timecardDB);
            string userName = timecardDB.tblUSER.Where(t => t.refPerson == personId).Select(t => t.UserName).First();
            UserRightsManager.InitRightsManagerForPerson(timecardDB, tcClient.rightsManager, userName, personId, false);

            ViewBag.PageName = UserProfile.UserProfile.ElevateTitle;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            return View();
        }

        [HttpGet]
        public ActionResult LastChange()
        {
            // Both times stay at DateTime.MinValue when no matching event log entry exists.
            UserProfileChangeView res = new UserProfileChangeView
            {
                UserChanged = DateTime.MinValue,
                UserProfileChanged = DateTime.MinValue
            };
            int refPerson = DbHelper.GetCurrentPersonId(timecardDB);
            // If the current person has no user, refUser is 0.
            int refUser = timecardDB.tblUSER.Where(t => t.refPerson == refPerson).Select(t => t.Id).FirstOrDefault();
            // UserProfileChanged is the time of the newest logged change to any profile-function
            // assignment, and UserChanged is the newest change to the current user's
            // refUserProfile column. Newest means highest Id, not latest ActionTime.
            res.UserProfileChanged = timecardDB.tblEVENTLOG.Where(t => t.TableName == "ltblUSERPROFILE_FUNCTION")
                .OrderByDescending(t => t.Id).Select(t => t.ActionTime).DefaultIfEmpty(DateTime.MinValue).FirstOrDefault();
            res.UserChanged = timecardDB.tblEVENTLOG.Where(t => t.TableName == "tblUSER" && t.ColumnName == "refUserProfile" && t.TablePk == refUser)
                .OrderByDescending(t => t.Id).Select(t => t.ActionTime).DefaultIfEmpty(DateTime.MinValue).FirstOrDefault();

            return Content(JsonConvert.SerializeObject(res), "application/json");
        }
    }
}
