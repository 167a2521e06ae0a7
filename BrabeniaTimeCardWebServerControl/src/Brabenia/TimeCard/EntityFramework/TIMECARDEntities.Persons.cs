using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Globalization;
using System.Linq;
using Brabenia.TimeCard.WebServer.Models;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The stored procedures of persons, users, licences and calculation accounts, and the
    /// recording of changes (tblEVENTLOG) that the history pages read.
    /// </summary>
    public partial class TIMECARDEntities
    {
        /// <summary>
        /// The licence type that holds the seats of each kind the pages count.
        /// </summary>
        private static readonly Dictionary<string, string> seatLicenceTypes = new Dictionary<string, string>
        {
            { "ExchangeSync", TcCore.ExchangeSync.ExchangeSyncLicence.LicenceTypeCal },
        };

        /// <summary>
        /// The tables whose changes are recorded column by column in tblEVENTLOG.
        /// </summary>
        private static readonly HashSet<string> auditedTables = new HashSet<string> { "tblCALC_ACC_BALANCE", "ltblUSERPROFILE_FUNCTION", "tblUSER",
            "tblCALCULATION", "tblCALCULATION_OUT", "ltblCALC_EXT_ABSENCE", "ltblCALC_EXT_PROJECT", "ltblCALC_EXT_CALCULATION", "tblFREEFIELD_CALCULATION", "tblSURCHARGE", "tblFREEFIELD_SURCHARGE",
            "tblBOOKING", "tblBOOKING_EXT", "tblABSENCE_BOOKING", "tblABSAPP_BOOKING" };

        /// <summary>
        /// The seats of the valid licences of a kind (count: output). Like uspGetFreeLics, it counts
        /// only licences the licence server confirmed, the only ones viewAllLicences holds.
        /// </summary>
        public virtual void uspGetValidLicenseCount(string licenceType, ObjectParameter count)
        {
            count.Value = ValidSeats(licenceType);
        }

        /// <summary>
        /// The seats of a kind still free: those of the valid licences less those persons use
        /// (count: output; below zero when more are used than licensed).
        /// </summary>
        public virtual void uspGetFreeLics(string licenceType, ObjectParameter count)
        {
            int used;
            switch (licenceType)
            {
                case "Timerecording": used = tblEMPLOYEE.Count(t => t.UseEmployeeLicense); break;
                case "eAU": used = tblEMPLOYEE.Count(t => t.UseEAULicense); break;
                case "Lohn": used = tblEMPLOYEE.Count(t => t.UseWageLicence); break;
                case "ExchangeSync": used = tblEMPLOYEE.Count(t => t.UseESCalendarLicense); break;
                case "AutoResponder": used = tblEMPLOYEE.Count(t => t.UseESARLicense); break;
                case "Accesscontrol": used = tblAC_PERSON.Count(t => t.UseACLicense); break;
                default: used = 0; break;
            }
            count.Value = ValidSeats(licenceType) - used;
        }

        private int ValidSeats(string licenceType)
        {
            string nameType = seatLicenceTypes.TryGetValue(licenceType, out string mapped) ? mapped : licenceType;
            DateTime today = DateTime.Today;
            return viewAllLicences.Where(t => t.NameType == nameType && t.LicenseExpirationDate >= today).Select(t => (int?)t.Count).Sum() ?? 0;
        }

        /// <summary>
        /// The personal time-recording profile of the person in force on the day.
        /// </summary>
        public tblTREC_PROFILE GetPersonalTrecProfileFirstOrDefault(tblPERSON person, DateTime date)
        {
            DateTime day = date.Date;
            return tblTREC_PROFILE.Where(t => t.refPerson == person.Id && t.refGroup == null && t.ValidFrom <= day && (t.ValidTo == null || t.ValidTo >= day))
                .OrderByDescending(t => t.ValidFrom).FirstOrDefault();
        }

        /// <summary>
        /// The first personal time-recording profile of the person that begins after today.
        /// </summary>
        public tblTREC_PROFILE GetPersonalTrecProfileForFutureFirstOrDefault(tblPERSON person)
        {
            DateTime today = DateTime.Today;
            return tblTREC_PROFILE.Where(t => t.refPerson == person.Id && t.refGroup == null && t.ValidFrom > today)
                .OrderBy(t => t.ValidFrom).FirstOrDefault();
        }

        /// <summary>
        /// The time-recording profile of the group the person has as default group on the day.
        /// </summary>
        public tblTREC_PROFILE GetGroupTrecProfileFirstOrDefault(tblPERSON person, DateTime date)
        {
            DateTime day = date.Date;
            int group = ltblPERSON_GROUPS.Where(t => t.refPerson == person.Id && t.IsDefault && t.ValidFrom <= day && (t.ValidTo == null || t.ValidTo >= day))
                .OrderByDescending(t => t.ValidFrom).Select(t => t.refGroup).FirstOrDefault();
            return group == 0 ? null : tblTREC_PROFILE.Where(t => t.refGroup == group).OrderByDescending(t => t.Id).FirstOrDefault();
        }

        /// <summary>
        /// Whether the account's calculation is among the calculation templates the person's
        /// time-recording profile has on the day (used: output).
        /// </summary>
        public virtual void uspIsCalcAccountUsed(int personId, DateTime date, int calcAccountId, ObjectParameter used)
        {
            used.Value = false;
            var account = tblCALC_ACCOUNT.Find(calcAccountId);
            var person = tblPERSON.Find(personId);
            if (account == null || person == null || account.refPerson != personId)
                return;
            var profile = GetPersonalTrecProfileFirstOrDefault(person, date) ?? GetGroupTrecProfileFirstOrDefault(person, date);
            if (profile == null)
                return;
            DateTime day = date.Date;
            var schedule = tblSCHEDULE.Where(s => s.refTRecProfile == profile.Id && s.eScheduleTask == ScheduleTask.CalculationTemplate && s.ValidFrom <= day)
                .OrderByDescending(s => s.ValidFrom).ThenByDescending(s => s.Created).ThenByDescending(s => s.Id).FirstOrDefault();
            used.Value = schedule != null && schedule.tblSCHEDULE_MULTIPLE.Any(m => m.ltblSCHEDULE_CALCULATION.Any(c => c.refCalculation == account.refCalculation));
        }

        /// <summary>
        /// Raises a notification of the event for the person and the day, when the event is enabled.
        /// </summary>
        public virtual void uspAddNotification(int eventType, int personId, DateTime balanceDate, string message, string info)
        {
            var notificationEvent = tblNOTIFICATION_EVENT.FirstOrDefault(t => t.eType == eventType && t.Enabled);
            if (notificationEvent == null)
                return;
            tblNOTIFICATION.Add(new tblNOTIFICATION
            {
                refEvent = notificationEvent.Id,
                refPerson = personId,
                BalanceDate = balanceDate.Date,
                EventTime = DateTime.Now,
                Message = message,
                Info = info,
            });
            SaveChanges();
        }

        /// <summary>
        /// Removes the person with everything that belongs to the person.
        /// </summary>
        public virtual void uspDeletePerson(int personId)
        {
            Database.ExecuteSqlCommand("DELETE FROM tblPERSON WHERE Id = @p0", personId);
        }

        /// <summary>
        /// Removes a user account.
        /// </summary>
        public virtual void uspDeleteUser(int user2Delete)
        {
            var user = tblUSER.Find(user2Delete);
            if (user == null)
                return;
            tblUSER.Remove(user);
            SaveChanges();
        }

        /// <summary>
        /// Unlocks the user account of the person: clears its failed sign-ins.
        /// </summary>
        public virtual void uspUnlockUser(int personId)
        {
            foreach (var user in tblUSER.Where(t => t.refPerson == personId).ToList())
                user.FailedLogins = 0;
            SaveChanges();
        }

        /// <summary>
        /// Gives the person a user account, or changes the one the person has when updateExisting is
        /// set (without it, an account the person has is refused). The name is kept in lower case; a
        /// reserved name or one another person uses is refused. isEmployee and needUserRights have
        /// no column in this database.
        /// </summary>
        public virtual void uspAddOrUpdateUser(int refPerson, string userName, string password, int? refUserProfile, DateTime validFrom, DateTime? validTo,
            bool passwordReseted, bool isEmployee, bool updateExisting, string domainUserName, string entraUserName, bool needUserRights)
        {
            if (!WebClient.UsernameValidation.IsValid(new List<string> { userName }))
                throw new InvalidOperationException("The username reserved for the system cannot be used: " + userName);
            string name = userName.ToLower();
            if (tblUSER.Any(t => t.UserName == name && t.refPerson != refPerson))
                throw new InvalidOperationException("The user " + userName + " is already in database.");
            var user = tblUSER.FirstOrDefault(t => t.refPerson == refPerson);
            if (user != null && !updateExisting)
                throw new InvalidOperationException("The person's user " + user.UserName + " is already in database.");
            if (user == null)
            {
                user = new tblUSER { refPerson = refPerson };
                tblUSER.Add(user);
            }
            user.UserName = name;
            user.PasswordHash = UserPassword.Hash(password);
            user.PasswordReseted = passwordReseted;
            user.FailedLogins = 0;
            user.ValidFrom = validFrom;
            user.ValidTo = validTo;
            user.refUserProfile = refUserProfile > 0 ? refUserProfile : null;
            user.DomainUserName = DirectoryName(domainUserName);
            user.EntraUserName = DirectoryName(entraUserName);
            SaveChanges();
        }

        /// <summary>
        /// Changes the rights profile, validity and directory names of the person's user account.
        /// </summary>
        public virtual void uspChangeUserData(int refPerson, int? refUserProfile, DateTime? validFrom, DateTime? validTo, string domainUserName, string entraUserName)
        {
            var user = tblUSER.FirstOrDefault(t => t.refPerson == refPerson);
            if (user == null)
                return;
            user.refUserProfile = refUserProfile > 0 ? refUserProfile : null;
            user.ValidFrom = validFrom;
            user.ValidTo = validTo;
            user.DomainUserName = DirectoryName(domainUserName);
            user.EntraUserName = DirectoryName(entraUserName);
            SaveChanges();
        }

        /// <summary>
        /// Renames the person's user account; the former name goes into the user history. A
        /// reserved name or one in use is refused.
        /// </summary>
        public virtual void uspChangeUserName(int refPerson, string userName)
        {
            if (!WebClient.UsernameValidation.IsValid(new List<string> { userName }))
                throw new InvalidOperationException("The username reserved for the system cannot be used: " + userName);
            string name = userName.ToLower();
            var user = tblUSER.First(t => t.refPerson == refPerson);
            if (tblUSER.Any(t => t.UserName == name && t.Id != user.Id))
                throw new InvalidOperationException("The user " + userName + " is already in database.");
            DateTime now = DateTime.Now;
            user.tblUSER_HISTORY.Add(new tblUSER_HISTORY { UserName = user.UserName, ValidFrom = user.ValidFrom, ValidTo = now });
            user.UserName = name;
            user.ValidFrom = now;
            SaveChanges();
        }

        /// <summary>
        /// Sets the rights profile the person's user may elevate to (none for 0 or below).
        /// </summary>
        public virtual void uspSetElevatedUserProfile(int refPerson, int refUserProfileElevated)
        {
            foreach (var user in tblUSER.Where(t => t.refPerson == refPerson).ToList())
                user.refUserProfileElevated = refUserProfileElevated > 0 ? refUserProfileElevated : (int?)null;
            SaveChanges();
        }

        /// <summary>
        /// Brings the daily balances of the person up to date for the days from to to: they are
        /// calculated anew (see CalculateDailyBalance).
        /// </summary>
        public virtual void uspCalculateDailyBalance(int personId, DateTime from, DateTime to, bool onlyChanged)
        {
            CalculateDailyBalance(personId, from, to);
        }

        /// <summary>
        /// Removes the daily balances of the person for the days from to to.
        /// </summary>
        public virtual void uspDeleteDailyBalance(int personId, DateTime from, DateTime to, bool onlyChanged)
        {
            DateTime first = from.Date, last = to.Date;
            foreach (var balance in tblDAILY_BALANCE.Where(t => t.refPerson == personId && t.BalanceDate >= first && t.BalanceDate <= last).ToList())
                tblDAILY_BALANCE.Remove(balance);
            SaveChanges();
        }

        /// <summary>
        /// Saves the changes, recording the changes of the audited tables in tblEVENTLOG, and tells
        /// the browsers which data changed.
        /// </summary>
        public override int SaveChanges()
        {
            var changed = ChangedEntities();
            int saved = SaveChangesWithoutNotify();
            NotifyClients(changed);
            return saved;
        }

        /// <summary>
        /// Saves the changes, recording the changes of the audited tables in tblEVENTLOG, and tells
        /// no one about them.
        /// </summary>
        public int SaveChangesWithoutNotify()
        {
            var changes = new List<Tuple<DbEntityEntryChange, Func<int>>>();
            foreach (var entry in ChangeTracker.Entries())
            {
                string table = ObjectContext.GetObjectType(entry.Entity.GetType()).Name;
                if (!auditedTables.Contains(table) || (entry.State != EntityState.Added && entry.State != EntityState.Modified && entry.State != EntityState.Deleted))
                    continue;
                var change = new DbEntityEntryChange { Table = table, Action = entry.State == EntityState.Added ? 1 : entry.State == EntityState.Modified ? 2 : 3 };
                var values = entry.State == EntityState.Deleted ? entry.OriginalValues : entry.CurrentValues;
                var added = entry.Entity;
                foreach (string column in values.PropertyNames)
                {
                    // A new row's empty columns and a changed row's unchanged ones are not recorded.
                    if (column == "Id" || (entry.State == EntityState.Modified && !entry.Property(column).IsModified) || (entry.State == EntityState.Added && values[column] == null))
                        continue;
                    change.Columns.Add(AuditedColumn(ObjectContext.GetObjectType(entry.Entity.GetType()), column));
                    // A new row's keys of rows it belongs to are known only once it is saved.
                    change.Values.Add(entry.State == EntityState.Added ? (Func<object>)(() => Entry(added).Property(column).CurrentValue) : values[column]);
                }
                var entity = entry.Entity;
                var key = entry.State == EntityState.Deleted ? (int)entry.OriginalValues["Id"] : 0;
                changes.Add(Tuple.Create(change, (Func<int>)(() => key != 0 ? key : (int)Entry(entity).Property("Id").CurrentValue)));
            }
            var links = LinkTableChanges();
            int saved = base.SaveChanges();
            RecordLinkTableChanges(links);
            if (changes.Count == 0)
                return saved;
            DateTime now = DateTime.Now;
            foreach (var change in changes)
            {
                int key = change.Item2();
                for (int i = 0; i < change.Item1.Columns.Count; i++)
                {
                    tblEVENTLOG.Add(new tblEVENTLOG
                    {
                        TableName = change.Item1.Table,
                        TablePk = key,
                        ColumnName = change.Item1.Columns[i],
                        eAction = change.Item1.Action,
                        ActionTime = now,
                        User = currentUserName,
                        Value = LogValue(change.Item1.Values[i] is Func<object> afterSave ? afterSave() : change.Item1.Values[i]),
                    });
                }
            }
            base.SaveChanges();
            return saved;
        }

        /// <summary>
        /// A value as tblEVENTLOG keeps it: days as yyyy-MM-dd, bits as 1 or 0, numbers with a point.
        /// </summary>
        private static string LogValue(object value)
        {
            switch (value)
            {
                case null: return null;
                case DateTime date: return date.TimeOfDay == TimeSpan.Zero ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                case bool flag: return flag ? "1" : "0";
                case IFormattable number: return number.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        private sealed class DbEntityEntryChange
        {
            public string Table;
            public int Action;
            public readonly List<string> Columns = new List<string>();
            public readonly List<object> Values = new List<object>();
        }

        /// <summary>
        /// A directory user name as chosen on the persons page: none when empty or not chosen.
        /// </summary>
        private static string DirectoryName(string name)
        {
            return string.IsNullOrEmpty(name) || name == "Auswählen..." ? null : name;
        }
    }
}
