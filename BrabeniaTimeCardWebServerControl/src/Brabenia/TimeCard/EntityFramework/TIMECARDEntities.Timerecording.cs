using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The functions and procedures of the time recording pages: the persons a user may see, and the
    /// month end closing.
    /// </summary>
    public partial class TIMECARDEntities
    {
        /// <summary>
        /// The number of the time recording of persons in the original numbering of the functions,
        /// which the time recording page passes as it stands; here the time recording page's right.
        /// </summary>
        private const int TimerecordingOfPersons = 212;

        /// <summary>
        /// The persons the user (personId) may see by the right the user's profile (the elevated one
        /// when elevated) gives on the function: with the right to read all of them, with the right
        /// limited to the persons the user leads those and the user, else the user alone. refGroup
        /// (when above 0) keeps the members of that group today; onlyActive the persons still
        /// employed. Deleted persons are never among them.
        /// </summary>
        public virtual IQueryable<fctGetPersonView_Result> fctGetPersonView(int? refGroup, bool onlyActive, int personId, int function, bool elevated)
        {
            if (function == TimerecordingOfPersons)
                function = (int)Function.Bookings;
            DateTime today = DateTime.Today;
            var user = tblUSER.AsNoTracking().FirstOrDefault(t => t.refPerson == personId);
            int? profileId = elevated ? user?.refUserProfileElevated : user?.refUserProfile;
            var right = profileId.HasValue ? ltblUSERPROFILE_FUNCTION.AsNoTracking().FirstOrDefault(t => t.refUserProfile == profileId.Value && t.refFunction == function) : null;

            IQueryable<viewPERSON_OVERVIEW> persons = viewPERSON_OVERVIEW.Where(t => !t.Deleted);
            if (right == null || right.CanSelect != true || right.OnlySelfEntries)
            {
                persons = persons.Where(t => t.Id == personId);
            }
            else if (right.OnlyInferiorEntries)
            {
                var led = ltblPERSON_GROUPS.Where(t => t.refPerson == personId && t.Leader && t.ValidFrom <= today && (t.ValidTo == null || t.ValidTo >= today)).Select(t => t.refGroup);
                var members = ltblPERSON_GROUPS.Where(t => led.Contains(t.refGroup) && !t.Leader && t.ValidFrom <= today && (t.ValidTo == null || t.ValidTo >= today)).Select(t => t.refPerson);
                persons = persons.Where(t => t.Id == personId || members.Contains(t.Id));
            }
            if (refGroup.HasValue && refGroup.Value > 0)
            {
                int group = refGroup.Value;
                var inGroup = ltblPERSON_GROUPS.Where(g => g.refGroup == group && g.ValidFrom <= today && (g.ValidTo == null || g.ValidTo >= today)).Select(g => g.refPerson);
                persons = persons.Where(t => inGroup.Contains(t.Id));
            }
            if (onlyActive)
                persons = persons.Where(t => t.Terminated == 0);

            return persons.Select(t => new fctGetPersonView_Result
            {
                id = t.Id,
                personNo = t.PersonalNo ?? -1,
                PersonNoString = t.PersonNoString,
                Firstname = t.Firstname,
                Lastname = t.Surname,
                Name = t.Surname + ", " + t.Firstname,
                state = t.Terminated,
                Roles = (t.IsEmployee == 1 ? 1 : 0) | (t.IsUser == 1 ? 2 : 0),
                Department = t.Department,
                IsEmployee = t.IsEmployee == 1,
            });
        }

        /// <summary>
        /// Closes the months up to closeDate: stores it as the close date (setting KeyCloseDate);
        /// bookings up to it can no longer be changed. The change is logged with the user who made
        /// it (the system when the closing ran automatically) and the date.
        /// </summary>
        public virtual void uspSetCloseDate(DateTime closeDate, bool automatic)
        {
            string key = viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
            EntityFramework.tblSETTINGS.InsertOrCreate(key, (DateTime?)closeDate, this);
            SaveChangesWithoutNotify();

            // Every change of a setting is recorded (trgSETTINGS_UPDATE); the record of this one
            // gets the column, the user and the date.
            int settingId = tblSETTINGS.Where(t => t.Key == key).Select(t => t.Id).First();
            var log = tblEVENTLOG.Where(t => t.TableName == "tblSETTINGS" && t.TablePk == settingId).OrderByDescending(t => t.Id).FirstOrDefault();
            if (log != null)
            {
                log.ColumnName = "DateValue";
                log.User = automatic ? "System" : currentUserName;
                log.Value = closeDate.ToString("yyyy-MM-dd HH:mm:ss");
                SaveChangesWithoutNotify();
            }
        }
    }
}
