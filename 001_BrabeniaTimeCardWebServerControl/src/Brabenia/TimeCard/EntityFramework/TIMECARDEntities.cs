using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Linq;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The time-recording database. Tables and views are mapped to SQLite objects of the same
    /// names (schema: App_Data/TIMECARD.sql); the stored procedures and functions of the
    /// original database are the usp…/fct… methods below.
    /// </summary>
    [DbConfigurationType(typeof(CommonDBMgr.SQLiteDbConfiguration))]
    public partial class TIMECARDEntities : DbContext
    {
        /// <summary>
        /// What the licences of this installation allow.
        /// </summary>
        [Flags]
        public enum LicenseState
        {
            LICENCED = 0,
            NOT_LICENCED = 1,
            LICENCE_EXPIRED = 1 << 1,
            LICENCED_SERVER = 1 << 2,
            VALID_FOR_TESTPURPOSE = 1 << 3,
            LICENCED_TRIAL_VERSION = 1 << 4,
        }

        static TIMECARDEntities()
        {
            Database.SetInitializer<TIMECARDEntities>(null);
        }

        public TIMECARDEntities(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// The user the context works for; the views of the signed-in user depend on it.
        /// </summary>
        protected string currentUserName;

        /// <summary>
        /// The person the user stands in for, or 0.
        /// </summary>
        public int deputyId;

        public virtual DbSet<tblUSER> tblUSER { get; set; }
        public virtual DbSet<tblUSER_TOTP> tblUSER_TOTP { get; set; }
        public virtual DbSet<tblPERSON> tblPERSON { get; set; }
        public virtual DbSet<tblREGION> tblREGION { get; set; }
        public virtual DbSet<tblSETTINGS> tblSETTINGS { get; set; }
        public virtual DbSet<tblUSERSETTINGS> tblUSERSETTINGS { get; set; }
        public virtual DbSet<tblUSERPROFILE> tblUSERPROFILE { get; set; }
        public virtual DbSet<tblUSERPROFILE_RIGHTS> tblUSERPROFILE_RIGHTS { get; set; }
        public virtual DbSet<tblDEPUTY> tblDEPUTY { get; set; }
        public virtual DbSet<tblEVENTLOG> tblEVENTLOG { get; set; }
        public virtual DbSet<tblCORRAPP> tblCORRAPP { get; set; }
        public virtual DbSet<tblABSAPP> tblABSAPP { get; set; }
        public virtual DbSet<tblGROUP> tblGROUP { get; set; }
        public virtual DbSet<ltblPERSON_GROUPS> ltblPERSON_GROUPS { get; set; }
        public virtual DbSet<tblLICENSE> tblLICENSE { get; set; }
        public virtual DbSet<tblREPORT_XTRA_STORAGE> tblREPORT_XTRA_STORAGE { get; set; }
        public virtual DbSet<viewAllLicences> viewAllLicences { get; set; }
        public virtual DbSet<viewSettingsKeyname> viewSettingsKeyname { get; set; }
        public virtual DbSet<viewABSAPP_ALL_WITH_NOT_FINISHED> viewABSAPP_ALL_WITH_NOT_FINISHED { get; set; }

        /// <summary>
        /// The signed-in user's row: none when no user is set.
        /// </summary>
        public IQueryable<viewLOGINDATA> viewLOGINDATA
        {
            get
            {
                string userName = currentUserName;
                int? deputy = deputyId > 0 ? deputyId : (int?)null;
                return tblUSER.Where(t => t.UserName == userName)
                    .Select(t => new viewLOGINDATA { PersonId = t.refPerson, UserName = t.UserName, PersonDeputyId = deputy });
            }
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            modelBuilder.Entity<tblUSER>().HasRequired(t => t.tblPERSON).WithMany(t => t.tblUSER).HasForeignKey(t => t.refPerson);
            modelBuilder.Entity<tblUSER_TOTP>().HasRequired(t => t.tblUSER).WithMany(t => t.tblUSER_TOTP).HasForeignKey(t => t.refUser);
        }

        /// <summary>
        /// The setting stored under the key.
        /// </summary>
        public virtual IEnumerable<uspGetSettings_Result> uspGetSettings(string key)
        {
            return tblSETTINGS.AsNoTracking().Where(t => t.Key == key)
                .Select(t => new uspGetSettings_Result { Id = t.Id, Key = t.Key, StringValue = t.StringValue, IntValue = t.IntValue, BooleanValue = t.BooleanValue, TimestampValue = t.TimestampValue })
                .ToList();
        }

        /// <summary>
        /// Records the number of failed sign-ins of the user; the account is locked once the
        /// number reaches the allowed maximum (setting MaxLoginFailures, 5 when not set).
        /// </summary>
        public virtual void uspSetLoginFailure(string userName, int failures)
        {
            var user = tblUSER.FirstOrDefault(t => t.UserName == userName);
            if (user == null)
                return;
            user.FailedLogins = failures;
            if (failures >= MaxLoginFailures())
                user.Locked = true;
            SaveChanges();
        }

        /// <summary>
        /// Sets a new password for the user of the person; the user no longer has to change it.
        /// </summary>
        public virtual void uspChangeUserPwd(int personId, string newPassword)
        {
            var user = tblUSER.First(t => t.refPerson == personId);
            user.PasswordHash = UserPassword.Hash(newPassword);
            user.PasswordReseted = false;
            user.FailedLogins = 0;
            SaveChanges();
        }

        private int MaxLoginFailures()
        {
            string key = viewSettingsKeyname.Select(t => t.KeyMaxLoginFailures).FirstOrDefault();
            return tblSETTINGS.Where(t => t.Key == key).Select(t => t.IntValue).FirstOrDefault() ?? 5;
        }

        /// <summary>
        /// What the licences that are in force today allow.
        /// </summary>
        public LicenseState GetLicenseState(bool hasValidCalLicence)
        {
            var licences = viewAllLicences.AsNoTracking().ToList();
            var valid = licences.Where(t => t.LicenseExpirationDate >= DateTime.Today).ToList();
            if (valid.Count == 0)
                return licences.Count == 0 ? LicenseState.NOT_LICENCED : LicenseState.LICENCE_EXPIRED;

            LicenseState state = LicenseState.LICENCED;
            if (valid.Any(t => t.NameType == "Server"))
                state |= LicenseState.LICENCED_SERVER;
            if (valid.Any(t => t.NameType == "NFR"))
                state |= LicenseState.VALID_FOR_TESTPURPOSE;
            if (valid.Any(t => t.NameType == eLicenceType.FreeTestLicence.ToString()))
                state |= LicenseState.LICENCED_TRIAL_VERSION;
            return state;
        }
    }
}
