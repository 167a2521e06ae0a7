/*
 * Serves the notification-profile page and the JSON endpoints behind it, all working on the
 * inherited timecardDB context. Index renders the page with permission flags and a placeholder
 * model, and the Get actions return profiles, profile details with sync-licence info, special
 * e-mail lists, categories and a person's address. Update, UpdateMails and RemoveMessageProfile
 * stage changes and commit them through DbHelper.SaveChanges, which receives an ErrorResultView
 * preset to success. Index and GetMessageProfiles first run RemoveDuplicateSystemProfiles, so
 * unlinked system profiles above Id 5 are deleted before anything is shown.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;


namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// timecardDB is not declared here, so it comes from the TcDbController base; every action
    /// casts it to TIMECARDEntities to reach the typed sets, and the method-level
    /// TcUserAuthorizationFilter attributes name the function and operations each action requires.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class MessageProfileController : TcDbController
    {


        public ActionResult Index()
        {
            ViewBag.PageName = "Benachrichtigungsprofile";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            // The Webclient stored in the session answers the permission checks, and the three
            // resulting flags are handed to the view through ViewBag.
            Webclient webclient = HttpContext.Session["Webclient"] as Webclient;

            this.ViewBag.IsInsertAllowed = webclient.IsFunctionAllowed(Security.Function.MessageProfiles, Security.Operation.Insert);
            this.ViewBag.IsUpdateAllowed = webclient.IsFunctionAllowed(Security.Function.MessageProfiles, Security.Operation.Update);
            this.ViewBag.IsDeleteAllowed = webclient.IsFunctionAllowed(Security.Function.MessageProfiles, Security.Operation.Delete);

            // Runs the same cleanup that GetMessageProfiles runs, so the page and its grid data
            // agree on which profiles exist.
            RemoveDuplicateSystemProfiles();

            // Placeholder model for the empty selection; Id -1 is the same "no record" Id that
            // GetMessageProfileDetails returns when a profile is not found.
            var view = new MessageProfileView
            {
                Id = -1,
                Name = "Bitte auswählen...",
                MessageCategory = MessageCategory.TasksAndApprovals,
                SendToDepartment = false,
                SendToMe = false,
                SendToDepartmentLeader = false,
                SendToGroup = false,
                SendToGroupLeader = false,
                SendToPersonalSupervisor = false
            };

            return View(view);
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.MessageProfiles, Operations = Security.Operation.Read | Security.Operation.Insert | Security.Operation.Update | Security.Operation.Delete, Order = 0)]
        public ActionResult GetMessageProfileById(DataSourceLoadOptions loadOptions, int detailsId)
        {
            // FirstOrDefault yields null for an unknown Id, which serializes to the JSON literal
            // null.
            var data = ((TIMECARDEntities)timecardDB).tblMESSAGEPROFILE.Where(x => x.Id.Equals(detailsId)).FirstOrDefault();

            return Content(JsonConvert.SerializeObject(data), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.MessageProfiles, Operations = Security.Operation.Read | Security.Operation.Insert | Security.Operation.Update | Security.Operation.Delete, Order = 0)]
        public ActionResult GetMessageProfiles(DataSourceLoadOptions loadOptions)
        {
            // Cleanup runs before the query, so profiles deleted by it never reach the grid.
            RemoveDuplicateSystemProfiles();

            var profiles = new List<MessageProfileView>();

            // The column names differ between entity and view: SendToSupervisor becomes
            // SendToPersonalSupervisor and SendToPerson becomes SendToMe, while MessageCategory is
            // not set and keeps its default. ToList loads every profile into memory.
            profiles.AddRange((((TIMECARDEntities)timecardDB).tblMESSAGEPROFILE).Select(t => new MessageProfileView
            {
                Id = t.Id,
                Name = t.Name,

                SendToDepartment = t.SendToDepartment,
                SendToDepartmentLeader = t.SendToDepartmentLeader,
                SendToGroup = t.SendToGroup,
                SendToGroupLeader = t.SendToGroupLeader,

                SendToPersonalSupervisor = t.SendToSupervisor,
                SendToMe = t.SendToPerson,

            }).ToList());

            // DataSourceLoader.Load applies the grid's filter, sort and paging options to the
            // in-memory list, not to the database query.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(profiles, loadOptions)), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.MessageProfiles, Operations = Security.Operation.Read, Order = 0)]
        public ActionResult GetMessageProfileDetails(int detailsId)
        {
            // Default answer for an Id with no row: Id -1, empty name, every flag false and
            // SystemDefaultProfile 0.
            var messageProfiles = new tblMESSAGEPROFILE
            {
                Id = -1,
                Name = string.Empty,

                SendToPerson = false,
                SendToGroupLeader = false,
                SendToDepartmentLeader = false,
                SendToSupervisor = false,
                SendToGroup = false,
                SendToDepartment = false,
                SystemDefaultProfile = 0,
            };

            // Read without change tracking, because the result is only copied into the response
            // object.
            var mailContent = ((TIMECARDEntities)timecardDB).tblMESSAGEPROFILE.AsNoTracking().Where(x => x.Id.Equals(detailsId)).FirstOrDefault();

            // Mail Content ausgeben, kann auch leer sein 
            if (mailContent != null)
            {
                // A profile counts as a system default only while at least one group or person
                // link row references it.
                var systemDefaultProfile = mailContent.ltblGROUP_MESSAGEPROFILE.Any() || mailContent.ltblPERSON_MESSAGEPROFILE.Any();

                messageProfiles.Id = detailsId;
                messageProfiles.Name = mailContent.Name;

                messageProfiles.SendToPerson = mailContent.SendToPerson;
                messageProfiles.SendToGroupLeader = mailContent.SendToGroupLeader;
                messageProfiles.SendToDepartmentLeader = mailContent.SendToDepartmentLeader;
                messageProfiles.SendToSupervisor = mailContent.SendToSupervisor;
                messageProfiles.SendToGroup = mailContent.SendToGroup;
                messageProfiles.SendToDepartment = mailContent.SendToDepartment;

                // Example: a profile with SystemDefaultProfile 3 but no group or person links is
                // reported with 0; with one linked person it is reported with 3.
                messageProfiles.SystemDefaultProfile = systemDefaultProfile ? mailContent.SystemDefaultProfile : 0;
            }

            // The CAL licence result is passed into GetLicenseState, which returns a flags value;
            // the two HasFlag tests below are independent, so both sync kinds can be enabled at
            // once.
            var licenseState = ((TIMECARDEntities)timecardDB).GetLicenseState(TcCore.ExchangeSync.ExchangeSyncLicence.HasValidCalLicence());

            var can_exchange_sync = false;
            var can_google_sync = false;

            if (licenseState.HasFlag(TIMECARDEntities.LicenseState.can_exchange_sync))
            {
                can_exchange_sync = true;
            }
            if (licenseState.HasFlag(TIMECARDEntities.LicenseState.can_google_sync))
            {
                can_google_sync = true;
            }

            var keyExchSyncDomainNames = string.Empty;
            // The domain-name setting is read only when at least one sync kind is licensed;
            // otherwise the response carries an empty string.
            if (can_exchange_sync || can_google_sync)
            {

                // Two-step lookup: the settings view supplies the key name, and the tblSETTINGS
                // row with that key holds the actual domain list.
                var keyExchangeSyncDomainNames = ((TIMECARDEntities)timecardDB).viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncDomainNames;

                var tmpExchSyncDomains = ((TIMECARDEntities)timecardDB).tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyExchangeSyncDomainNames));
                // A missing settings row leaves the empty string in place.
                if (tmpExchSyncDomains != null)
                {
                    keyExchSyncDomainNames = tmpExchSyncDomains.StringValue;
                }
            }

            // The anonymous object's property names become the JSON keys, e.g.
            // {"messageProfiles":{...},"can_exchange_sync":true,"can_google_sync":false,"keyExchSyncDomainNames":"..."}.
            var content = JsonConvert.SerializeObject(new { messageProfiles, can_exchange_sync, can_google_sync, keyExchSyncDomainNames });

            return Content(content, "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.MessageProfiles, Operations = Security.Operation.Read, Order = 0)]
        public ActionResult GetMessageProfileMails(int detailsId)
        {
            List<tblMESSAGEPROFILESPECIALLIST> profileSpecialList = null;

            // Returns every special-list row of the profile, an empty JSON array if there are
            // none.
            profileSpecialList = ((TIMECARDEntities)timecardDB).tblMESSAGEPROFILESPECIALLIST.AsNoTracking().Where(x => x.refMessageProfile.Equals(detailsId)).ToList();

            return Content(JsonConvert.SerializeObject(profileSpecialList), "application/json");
        }


        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.MessageProfiles, Operations = Security.Operation.Read, Order = 0)]
        public ActionResult GetMessageCategorys()
        {
            // The whole message category list is serialized.
            var categoryList = ((TIMECARDEntities)timecardDB).eMessageCategory.ToList();

            return Content(JsonConvert.SerializeObject(categoryList), "application/json");
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Security.Function.MessageProfiles, Operations = Security.Operation.Read | Security.Operation.Insert | Security.Operation.Update | Security.Operation.Delete, Order = 0)]
        public ActionResult Update(tblMESSAGEPROFILE pro)
        {
            // The success text is what the client sees unless DbHelper.SaveChanges alters this
            // object while saving.
            var returnResult = new ErrorResultView
            {
                Code = 0,
                Text = "Das ausgewählte Profil wurde geändert.",
            };

            // Insert-or-update keyed on the posted Id: a matching row is overwritten field by
            // field, while any Id without a row, such as the -1 placeholder, creates a new
            // profile. Neither branch takes SystemDefaultProfile from the posted object.
            var mailProfile = ((TIMECARDEntities)timecardDB).tblMESSAGEPROFILE.Where(x => x.Id == pro.Id).FirstOrDefault();

            if(mailProfile != null)
            {
                mailProfile.SendToDepartmentLeader = pro.SendToDepartmentLeader;
                mailProfile.SendToGroupLeader = pro.SendToGroupLeader;
                mailProfile.SendToSupervisor = pro.SendToSupervisor;
                mailProfile.Name = pro.Name;
                mailProfile.SendToDepartment = pro.SendToDepartment;
                mailProfile.SendToGroup = pro.SendToGroup;
                mailProfile.SendToPerson = pro.SendToPerson;
            }
            else
            {
                mailProfile = new tblMESSAGEPROFILE();
                mailProfile.SendToDepartmentLeader = pro.SendToDepartmentLeader;
                mailProfile.SendToGroupLeader = pro.SendToGroupLeader;
                mailProfile.SendToSupervisor = pro.SendToSupervisor;
                mailProfile.Name = pro.Name;
                mailProfile.SendToDepartment = pro.SendToDepartment;
                mailProfile.SendToGroup = pro.SendToGroup;
                mailProfile.SendToPerson = pro.SendToPerson;
                ((TIMECARDEntities)timecardDB).tblMESSAGEPROFILE.Add(mailProfile);
            }

            DbHelper.SaveChanges(timecardDB, returnResult,"Fehler beim Einfügen oder Ändern des Profils",true);

            // Read after saving so the client receives the Id of a newly inserted profile as well
            // as of an updated one.
            returnResult.Id = mailProfile.Id;

            return Content(JsonConvert.SerializeObject(returnResult), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Security.Function.MessageProfiles, Operations = Security.Operation.Read, Order = 0)]
        public ActionResult LoadMails(int profileId)
        {
            // Only the three selected columns are queried; AsEnumerable switches to in-memory
            // LINQ, and the resulting address sequence is only enumerated when the serializer
            // walks it.
            var result = ((TIMECARDEntities)timecardDB).tblMESSAGEPROFILESPECIALLIST
                .Where(specialList => specialList.refMessageProfile == profileId)
                .Select(r => new { r.refMessageProfile, r.Id, r.Email })
                .AsEnumerable() // Daten in den Arbeitsspeicher laden
                .Select(r => r.Email);


            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Security.Function.MessageProfiles, Operations = Security.Operation.Read | Security.Operation.Insert | Security.Operation.Update | Security.Operation.Delete, Order = 0)]
        public ActionResult UpdateMails(List<string> mailsList, int messageProfileId)
        {
            var returnResult = new ErrorResultView
            {
                Code = 0,
                Text = "Das ausgewählte Profil wurde geändert.",
            };



            // Same deferred query as LoadMails; it runs only when ToList is called below.
            var profileSpecialListDB = ((TIMECARDEntities)timecardDB).tblMESSAGEPROFILESPECIALLIST
               .Where(specialList => specialList.refMessageProfile == messageProfileId)
               .Select(r => new { r.refMessageProfile, r.Id, r.Email })
               .AsEnumerable() // Daten in den Arbeitsspeicher laden
               .Select(r => r.Email);


            // Werte in neues List<string> schreiben damit ein Objekt für die .Except Anweisung enstehen kann
            var mailsListFromDb = new List<string>();
            if (profileSpecialListDB != null)
            {
                // ToList executes the query once, giving a fixed snapshot for both Except
                // comparisons.
                mailsListFromDb.AddRange(profileSpecialListDB.ToList());
            }

            // und die Werte vom Frontend
            var mailsListFromFrontend = new List<string>();
            if (mailsList != null)
            {
                mailsListFromFrontend.AddRange(mailsList);
            }

            tblMESSAGEPROFILESPECIALLIST profileList = null;

            // Vergleich der Listen, enthaltene Werte aus dem Frontend hinzufügen
            foreach (var i in mailsListFromFrontend.Except(mailsListFromDb))
            {
                // Set difference in both directions: with stored {a, b} and posted {b, c}, c is
                // added, a is removed and b is left alone. Except also drops repeats, so an
                // address posted twice is added once.
                profileList = new tblMESSAGEPROFILESPECIALLIST();
                profileList.Email = i;
                profileList.refMessageProfile = messageProfileId;

                ((TIMECARDEntities)timecardDB).tblMESSAGEPROFILESPECIALLIST.Add(profileList);
            }

            // Vergleich der Listen, enthaltene Werte aus der Datenbank löschen
            foreach (var mail in mailsListFromDb.Except(mailsListFromFrontend))
            {
                // Each address to drop is looked up again by address and profile; all additions
                // and removals are committed together by the single SaveChanges call below.
                var item = ((TIMECARDEntities)timecardDB).tblMESSAGEPROFILESPECIALLIST
                    .Where(x => x.Email.Equals(mail) && x.refMessageProfile == messageProfileId)
                    .FirstOrDefault();
                ((TIMECARDEntities)timecardDB).tblMESSAGEPROFILESPECIALLIST.Remove(item);
            }


            DbHelper.SaveChanges(timecardDB, returnResult, "Fehler beim Einfügen oder Ändern von speziellen E-Mail Adressen", true);

            return Content(JsonConvert.SerializeObject(returnResult), "application/json");

        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Security.Function.MessageProfiles, Operations = Security.Operation.Delete, Order = 0)]
        public ActionResult RemoveMessageProfile(int mpId)
        {
            var returnResult = new ErrorResultView
            {
                Code = 0,
                Text = "Profil wurde gelöscht",
            };

            // The profile is fetched by Id and marked for removal; the deletion reaches the
            // database only with the SaveChanges call.
            var tmpItem = ((TIMECARDEntities)timecardDB).tblMESSAGEPROFILE.Where(m => m.Id.Equals(mpId)).FirstOrDefault();

            ((TIMECARDEntities)timecardDB).tblMESSAGEPROFILE.Remove(tmpItem);

            DbHelper.SaveChanges(timecardDB, returnResult, "delete", true);

            return Content(JsonConvert.SerializeObject(returnResult), "application/json");
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Security.Function.MessageProfiles, Operations = Security.Operation.Read, Order = 0)]
        public ActionResult GetEmailAdress(int personId)
        {
            // Each step passes null along: an unknown person or a person without a type-1 address
            // both produce the JSON literal null.
            var person = ((TIMECARDEntities)timecardDB).tblPERSON.Where(p => p.Id.Equals(personId)).FirstOrDefault();
            var mailEntry = person == null ? null : person.tblEMAIL.Where(t => t.eMailAddressType == 1).FirstOrDefault();
            var email = mailEntry == null ? null : mailEntry.Email;

            return Content(JsonConvert.SerializeObject(email), "application/json");
        }

        /// <summary>
        /// Marks profiles for deletion when their Id is above 5, SystemDefaultProfile is positive
        /// and neither groups nor persons link to them. Example: Id 7 with SystemDefaultProfile 2
        /// and no links is deleted, while Id 3 with the same values is kept because of the Id
        /// bound.
        /// </summary>
        private void RemoveDuplicateSystemProfiles()
        {
            var hasDuplicates = false;

            var deleteSystemProfiles = ((TIMECARDEntities)timecardDB).tblMESSAGEPROFILE.Where(t => t.Id > 5 && t.SystemDefaultProfile > 0 && !t.ltblGROUP_MESSAGEPROFILE.Any() && !t.ltblPERSON_MESSAGEPROFILE.Any() );

            foreach (var item in deleteSystemProfiles)
            {
                // Setting the entry state to Deleted stages the removal without a further lookup;
                // nothing is written until SaveChanges.
                timecardDB.Entry(item).State = System.Data.Entity.EntityState.Deleted;

                hasDuplicates = true;
            }

            // SaveChanges runs only when at least one profile was marked, and its result object is
            // discarded because the callers continue regardless of the outcome.
            if (hasDuplicates)
            {
                var returnResult = new ErrorResultView
                {
                    Code = 0,
                    Text = string.Empty,
                };

                DbHelper.SaveChanges(timecardDB, returnResult, "Fehler der doppelten Einträge", true);
            }
        }
    }

}
