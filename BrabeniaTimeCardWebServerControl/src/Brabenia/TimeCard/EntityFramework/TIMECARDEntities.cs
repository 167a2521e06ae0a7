/*
 * Defines the Entity Framework 6 context for the time-recording database. The DbSet properties
 * expose its tables and views, and OnModelCreating declares the keys, foreign keys, join tables
 * and cascade rules that naming conventions alone do not give. A few methods do their work with
 * LINQ queries and SaveChanges calls. EF builds the model from OnModelCreating the first time a
 * context of this type is used and reuses it afterwards, while the static constructor turns off
 * schema initialization, so the model has to match the existing schema. Each instance's
 * currentUserName and deputyId feed the viewLOGINDATA query, and GetLicenseState turns the rows of
 * viewAllLicences into LicenseState flags.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.ComponentModel.DataAnnotations.Schema;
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
            /// <summary>
            /// LICENCED is 0 and so sets no bit: HasFlag(LICENCED) is true for every value, and a
            /// state counts as licensed only by having neither NOT_LICENCED nor LICENCE_EXPIRED
            /// set. Every other distinct member holds one bit, so the members can be ORed together;
            /// for example LICENCED_SERVER with ExchAutoResp gives 4 | 64 = 68.
            /// </summary>
            LICENCED = 0,
            NOT_LICENCED = 1,
            LICENCE_EXPIRED = 1 << 1,
            LICENCED_SERVER = 1 << 2,
            VALID_FOR_TESTPURPOSE = 1 << 3,
            LICENCED_TRIAL_VERSION = 1 << 4,
            /// <summary>
            /// ExchangeSyncCalLicenceOk, ExchangeSync and can_exchange_sync are the same value as
            /// ExchCal (32), so a test against any of them checks one bit; Enum.ToString on that
            /// value may return any of the four names, so code should compare values, not names.
            /// </summary>
            ExchCal = 1 << 5,
            ExchangeSyncCalLicenceOk = ExchCal,
            ExchangeSync = ExchCal,
            ExchAutoResp = 1 << 6,
            /// <summary>
            /// SmallbusinessEditon is the same bit as LICENCED_SERVER (4), which GetLicenseState
            /// sets for a valid SmallBusinessEditionTR licence.
            /// </summary>
            SmallbusinessEditon = LICENCED_SERVER,
            can_exchange_sync = ExchCal,
            // No licence kind of this installation allows a Google calendar sync.
            can_google_sync = 1 << 7,
        }

        static TIMECARDEntities()
        {
            // Passing null disables database initialization for this context type: EF neither
            // creates, migrates nor checks the schema, so the entity classes and OnModelCreating
            // must match the existing database, and a mismatch shows up only as an SQL error when
            // a query or SaveChanges runs. The static constructor runs once, before the first
            // context is created.
            Database.SetInitializer<TIMECARDEntities>(null);
        }

        /// <summary>
        /// The string goes to DbContext unchanged, which accepts either a full connection string or
        /// a name=... entry from the configuration file; the DbConfiguration named by the attribute
        /// on the class supplies EF's settings for it.
        /// </summary>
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

        /// <summary>
        /// DbContext fills every public settable DbSet property when it is constructed, so none of
        /// these is null. Each entity type listed here joins the model, and with the pluralizing
        /// convention removed in OnModelCreating its table or view name defaults to the class name,
        /// e.g. tblPERSON rather than tblPERSONs.
        /// </summary>
        public virtual DbSet<tblREGION> tblREGION { get; set; }
        public virtual DbSet<tblPERSON> tblPERSON { get; set; }
        public virtual DbSet<tblEMPLOYEE> tblEMPLOYEE { get; set; }
        public virtual DbSet<tblUSERPROFILE> tblUSERPROFILE { get; set; }
        public virtual DbSet<tblFUNCTION> tblFUNCTION { get; set; }
        public virtual DbSet<ltblUSERPROFILE_FUNCTION> ltblUSERPROFILE_FUNCTION { get; set; }
        public virtual DbSet<tblUSER> tblUSER { get; set; }
        public virtual DbSet<tblUSER_HISTORY> tblUSER_HISTORY { get; set; }
        public virtual DbSet<tblUSER_TOTP> tblUSER_TOTP { get; set; }
        public virtual DbSet<tblGROUP> tblGROUP { get; set; }
        public virtual DbSet<ltblPERSON_GROUPS> ltblPERSON_GROUPS { get; set; }
        public virtual DbSet<tblEMAIL> tblEMAIL { get; set; }
        public virtual DbSet<tblCALENDAR_ADDRESS> tblCALENDAR_ADDRESS { get; set; }
        public virtual DbSet<tblACCESS_KEY> tblACCESS_KEY { get; set; }
        public virtual DbSet<tblAC_PERSON> tblAC_PERSON { get; set; }
        public virtual DbSet<ltblAC_PROFILE> ltblAC_PROFILE { get; set; }
        public virtual DbSet<tblWORKING_PROFILE> tblWORKING_PROFILE { get; set; }
        public virtual DbSet<tblWORKING_PROFILE_RECOGNITION> tblWORKING_PROFILE_RECOGNITION { get; set; }
        public virtual DbSet<tblHOLIDAY_PROFILE> tblHOLIDAY_PROFILE { get; set; }
        public virtual DbSet<tblABSENCE> tblABSENCE { get; set; }
        public virtual DbSet<tblCALCULATION> tblCALCULATION { get; set; }
        public virtual DbSet<ltblCALC_EXT_ABSENCE> ltblCALC_EXT_ABSENCE { get; set; }
        public virtual DbSet<tblTREC_PROFILE> tblTREC_PROFILE { get; set; }
        public virtual DbSet<tblSCHEDULE> tblSCHEDULE { get; set; }
        public virtual DbSet<ltblSCHEDULE_LEAVE> ltblSCHEDULE_LEAVE { get; set; }
        public virtual DbSet<ltblSCHEDULE_DECIMAL> ltblSCHEDULE_DECIMAL { get; set; }
        public virtual DbSet<ltblSCHEDULE_INT> ltblSCHEDULE_INT { get; set; }
        public virtual DbSet<tblSCHEDULE_MULTIPLE> tblSCHEDULE_MULTIPLE { get; set; }
        public virtual DbSet<ltblSCHEDULE_CALCULATION> ltblSCHEDULE_CALCULATION { get; set; }
        public virtual DbSet<ltblTREC_PROFILE_WP_RECOGNITION> ltblTREC_PROFILE_WP_RECOGNITION { get; set; }
        public virtual DbSet<tblSUPERVISOR> tblSUPERVISOR { get; set; }
        public virtual DbSet<tblMESSAGEPROFILE> tblMESSAGEPROFILE { get; set; }
        public virtual DbSet<ltblPERSON_MESSAGEPROFILE> ltblPERSON_MESSAGEPROFILE { get; set; }
        public virtual DbSet<ltblGROUP_MESSAGEPROFILE> ltblGROUP_MESSAGEPROFILE { get; set; }
        public virtual DbSet<ltblPERSON_APPLICATIONGROUPS> ltblPERSON_APPLICATIONGROUPS { get; set; }
        public virtual DbSet<tblCALC_ACCOUNT> tblCALC_ACCOUNT { get; set; }
        public virtual DbSet<tblCALC_ACC_BALANCE> tblCALC_ACC_BALANCE { get; set; }
        public virtual DbSet<tblDAILY_BALANCE> tblDAILY_BALANCE { get; set; }
        public virtual DbSet<tblBOOKING> tblBOOKING { get; set; }
        public virtual DbSet<tblFREE_FIELD> tblFREE_FIELD { get; set; }
        public virtual DbSet<tblFREEFIELD_PERSON> tblFREEFIELD_PERSON { get; set; }
        public virtual DbSet<tblFREEFIELD_GROUP> tblFREEFIELD_GROUP { get; set; }
        public virtual DbSet<tblFREEFIELD_ABSENCE> tblFREEFIELD_ABSENCE { get; set; }
        public virtual DbSet<tblFREEFIELD_PROJECT> tblFREEFIELD_PROJECT { get; set; }
        public virtual DbSet<tblFREEFIELD_WORKOPERATION> tblFREEFIELD_WORKOPERATION { get; set; }
        public virtual DbSet<tblFREEFIELD_CALCULATION> tblFREEFIELD_CALCULATION { get; set; }
        public virtual DbSet<tblFREEFIELD_SURCHARGE> tblFREEFIELD_SURCHARGE { get; set; }
        public virtual DbSet<tblFREEFIELD_WORKING_PROFILE> tblFREEFIELD_WORKING_PROFILE { get; set; }
        public virtual DbSet<tblFILEATTACHMENT> tblFILEATTACHMENT { get; set; }
        public virtual DbSet<tblNOTIFICATION_EVENT> tblNOTIFICATION_EVENT { get; set; }
        public virtual DbSet<tblNOTIFICATION> tblNOTIFICATION { get; set; }
        public virtual DbSet<tblSETTINGS> tblSETTINGS { get; set; }
        public virtual DbSet<tblUSERSETTINGS> tblUSERSETTINGS { get; set; }
        public virtual DbSet<tblDEPUTY> tblDEPUTY { get; set; }
        public virtual DbSet<tblEVENTLOG> tblEVENTLOG { get; set; }
        public virtual DbSet<tblCORRAPP> tblCORRAPP { get; set; }
        public virtual DbSet<tblABSAPP> tblABSAPP { get; set; }
        public virtual DbSet<tblLICENSE> tblLICENSE { get; set; }
        public virtual DbSet<tblREPORT_XTRA_STORAGE> tblREPORT_XTRA_STORAGE { get; set; }
        /// <summary>
        /// The view sets are mapped like tables, so EF needs a key for each and tracks rows read
        /// from them unless AsNoTracking is used, as GetLicenseState does.
        /// </summary>
        public virtual DbSet<viewAllLicences> viewAllLicences { get; set; }
        public virtual DbSet<viewSettingsKeyname> viewSettingsKeyname { get; set; }
        public virtual DbSet<viewABSAPP_ALL_WITH_NOT_FINISHED> viewABSAPP_ALL_WITH_NOT_FINISHED { get; set; }
        public virtual DbSet<viewEMPLOYEE> viewEMPLOYEE { get; set; }
        public virtual DbSet<viewCurrentSUPERVISORWithSubordinated> viewCurrentSUPERVISORWithSubordinated { get; set; }
        public virtual DbSet<viewSCHEDULE_CALCULATION> viewSCHEDULE_CALCULATION { get; set; }
        public virtual DbSet<tblWORKING_DAY> tblWORKING_DAY { get; set; }
        public virtual DbSet<tblRANGETIME> tblRANGETIME { get; set; }
        public virtual DbSet<tblBREAKTIME> tblBREAKTIME { get; set; }
        public virtual DbSet<tblSHIFTWORK_PROFILE> tblSHIFTWORK_PROFILE { get; set; }
        public virtual DbSet<tblSHIFTWORK_WEEK> tblSHIFTWORK_WEEK { get; set; }
        public virtual DbSet<tblWP_RECOGNITION_RANGETIME> tblWP_RECOGNITION_RANGETIME { get; set; }
        public virtual DbSet<tblHOLIDAY> tblHOLIDAY { get; set; }
        public virtual DbSet<tblSURCHARGE> tblSURCHARGE { get; set; }
        public virtual DbSet<ltblDAILY_SURCHARGES> ltblDAILY_SURCHARGES { get; set; }
        public virtual DbSet<tblCLASS> tblCLASS { get; set; }
        public virtual DbSet<ltblCALC_EXT_PROJECT> ltblCALC_EXT_PROJECT { get; set; }
        public virtual DbSet<ltblCALC_EXT_CALCULATION> ltblCALC_EXT_CALCULATION { get; set; }
        public virtual DbSet<tblCALCULATION_OUT> tblCALCULATION_OUT { get; set; }
        public virtual DbSet<tblCALC_ACC_PERIOD> tblCALC_ACC_PERIOD { get; set; }
        public virtual DbSet<tblEVENTLOG_LINKTABLES> tblEVENTLOG_LINKTABLES { get; set; }
        public virtual DbSet<tblPROJECT> tblPROJECT { get; set; }
        public virtual DbSet<tblWORK_OPERATIONS> tblWORK_OPERATIONS { get; set; }
        public virtual DbSet<tblPROJECT_BOOKING> tblPROJECT_BOOKING { get; set; }
        public virtual DbSet<lltblPROJECT_SUBSYSTEMS> lltblPROJECT_SUBSYSTEMS { get; set; }
        public virtual DbSet<lltblWORKOPERATION_SUBSYSTEMS> lltblWORKOPERATION_SUBSYSTEMS { get; set; }
        public virtual DbSet<tblFREEFIELD_INSTALLATION> tblFREEFIELD_INSTALLATION { get; set; }
        public virtual DbSet<tblREGISTRATIONDATA> tblREGISTRATIONDATA { get; set; }
        public virtual DbSet<tblPARTNER> tblPARTNER { get; set; }
        public virtual DbSet<tblLICENSETOKEN> tblLICENSETOKEN { get; set; }
        public virtual DbSet<tblLICENSE_CONFIRMATION> tblLICENSE_CONFIRMATION { get; set; }
        public virtual DbSet<tblLOG> tblLOG { get; set; }
        public virtual DbSet<tblAUTO_RESPONDER> tblAUTO_RESPONDER { get; set; }
        public virtual DbSet<tblSCHEDULED_TASK> tblSCHEDULED_TASK { get; set; }
        public virtual DbSet<tblSCHEDULED_MAIL> tblSCHEDULED_MAIL { get; set; }
        public virtual DbSet<tblSCHEDULED_REPORT> tblSCHEDULED_REPORT { get; set; }
        public virtual DbSet<tblSCHEDULED_SYS_TASK> tblSCHEDULED_SYS_TASK { get; set; }
        public virtual DbSet<tblPERSON_RELATED_TASK> tblPERSON_RELATED_TASK { get; set; }
        public virtual DbSet<viewValidLicenses> viewValidLicenses { get; set; }
        public virtual DbSet<ltblREPORTPERMISSION> ltblREPORTPERMISSION { get; set; }
        public virtual DbSet<tblWAGEEXPORTCLIENT> tblWAGEEXPORTCLIENT { get; set; }
        public virtual DbSet<tblWAGEEXPORTPROFILE> tblWAGEEXPORTPROFILE { get; set; }
        public virtual DbSet<tblWAGEEXPORTPARAMETER> tblWAGEEXPORTPARAMETER { get; set; }
        public virtual DbSet<ltblWAGEEXPORT_ABSENCE> ltblWAGEEXPORT_ABSENCE { get; set; }
        public virtual DbSet<ltblWAGEEXPORT_CALCULATION> ltblWAGEEXPORT_CALCULATION { get; set; }
        public virtual DbSet<ltblWAGEEXPORT_PERSON_GROUP> ltblWAGEEXPORT_PERSON_GROUP { get; set; }
        public virtual DbSet<tblBOOKING_EXT> tblBOOKING_EXT { get; set; }
        public virtual DbSet<tblBOOKING_EVAL> tblBOOKING_EVAL { get; set; }
        public virtual DbSet<tblABSENCE_BOOKING> tblABSENCE_BOOKING { get; set; }
        public virtual DbSet<tblABSAPP_BOOKING> tblABSAPP_BOOKING { get; set; }
        public virtual DbSet<ltblCORRAPP_BOOKING> ltblCORRAPP_BOOKING { get; set; }
        public virtual DbSet<tblMAIL> tblMAIL { get; set; }
        public virtual DbSet<ltblMAIL_RECEIVER> ltblMAIL_RECEIVER { get; set; }
        public virtual DbSet<ltblMAIL_HISTORY> ltblMAIL_HISTORY { get; set; }
        public virtual DbSet<ltblMAIL_ATTACHMENT> ltblMAIL_ATTACHMENT { get; set; }
        public virtual DbSet<tblMAIL_TEMPLATE> tblMAIL_TEMPLATE { get; set; }
        public virtual DbSet<tblMESSAGEPROFILESPECIALLIST> tblMESSAGEPROFILESPECIALLIST { get; set; }
        public virtual DbSet<eMessageCategory> eMessageCategory { get; set; }
        public virtual DbSet<tblNOTIFICATION_TEXT> tblNOTIFICATION_TEXT { get; set; }
        public virtual DbSet<ltblNOTIFICATION_EMAIL> ltblNOTIFICATION_EMAIL { get; set; }
        public virtual DbSet<ltblNOTIFICATION_HISTORY> ltblNOTIFICATION_HISTORY { get; set; }
        public virtual DbSet<tblAPPLICATIONMESSAGE> tblAPPLICATIONMESSAGE { get; set; }
        public virtual DbSet<tblPERSONMESSAGE> tblPERSONMESSAGE { get; set; }
        public virtual DbSet<viewDAILY_INCONSISTENT> viewDAILY_INCONSISTENT { get; set; }

        // Devices, terminal updates, offline bookings and the access control.
        public virtual DbSet<tblDEVICE> tblDEVICE { get; set; }
        public virtual DbSet<tblDEVICE_TSERVER> tblDEVICE_TSERVER { get; set; }
        public virtual DbSet<tblDEVICE_TCBONO> tblDEVICE_TCBONO { get; set; }
        public virtual DbSet<tblDEVICE_DISPLAYLINE> tblDEVICE_DISPLAYLINE { get; set; }
        public virtual DbSet<tblDEVICE_AC_SETTINGS> tblDEVICE_AC_SETTINGS { get; set; }
        public virtual DbSet<tblDEVICE_LICENSING> tblDEVICE_LICENSING { get; set; }
        public virtual DbSet<tblDEVICE_COMMAND> tblDEVICE_COMMAND { get; set; }
        public virtual DbSet<tblSUBDEVICE> tblSUBDEVICE { get; set; }
        public virtual DbSet<tblSCHEDULEDUPDATES> tblSCHEDULEDUPDATES { get; set; }
        public virtual DbSet<eDeviceType> eDeviceType { get; set; }
        public virtual DbSet<tblSHADOW_BOOKING> tblSHADOW_BOOKING { get; set; }
        public virtual DbSet<viewSHADOW_BOOKING_VIEW> viewSHADOW_BOOKING_VIEW { get; set; }
        public virtual DbSet<ltblACCESS_PIN> ltblACCESS_PIN { get; set; }
        public virtual DbSet<tblAC_ACCESS> tblAC_ACCESS { get; set; }
        public virtual DbSet<tblAC_ACCESSGROUP> tblAC_ACCESSGROUP { get; set; }
        public virtual DbSet<tblAC_PERMISSION> tblAC_PERMISSION { get; set; }
        public virtual DbSet<tblAC_PERMISSIONGROUP> tblAC_PERMISSIONGROUP { get; set; }
        public virtual DbSet<tblAC_PROFILENAME> tblAC_PROFILENAME { get; set; }
        public virtual DbSet<tblAC_BOOKING> tblAC_BOOKING { get; set; }
        public virtual DbSet<tblAC_ALARM> tblAC_ALARM { get; set; }

        // The time recording pages.
        public virtual DbSet<tblCALC_PERIOD_BALANCE> tblCALC_PERIOD_BALANCE { get; set; }
        public virtual DbSet<ltblSCHEDULE_STRING> ltblSCHEDULE_STRING { get; set; }
        public virtual DbSet<viewDAILY_BALANCE> viewDAILY_BALANCE { get; set; }
        public virtual DbSet<viewDAILY_ABSENCES> viewDAILY_ABSENCES { get; set; }
        public virtual DbSet<viewPERSON_OVERVIEW> viewPERSON_OVERVIEW { get; set; }

        // The absence and correction applications.
        public virtual DbSet<tblABSAPP_DETAILS> tblABSAPP_DETAILS { get; set; }
        public virtual DbSet<tblABSAPP_HISTORY> tblABSAPP_HISTORY { get; set; }
        public virtual DbSet<tblCORRAPP_HISTORY> tblCORRAPP_HISTORY { get; set; }
        public virtual DbSet<ltblCORRAPP_BREAKRULE> ltblCORRAPP_BREAKRULE { get; set; }
        public virtual DbSet<ltblCORRAPP_EVALUATION> ltblCORRAPP_EVALUATION { get; set; }
        public virtual DbSet<ltblCORRAPP_WORKING_PROFILE> ltblCORRAPP_WORKING_PROFILE { get; set; }
        public virtual DbSet<viewCORRAPP_LAST_HISTORY> viewCORRAPP_LAST_HISTORY { get; set; }

        // Illnesses, their reports and certificate states, the absence bookings by kind.
        public virtual DbSet<tblILLNESS> tblILLNESS { get; set; }
        public virtual DbSet<ltblILLNESS_MESSAGE> ltblILLNESS_MESSAGE { get; set; }
        public virtual DbSet<ltblILLNESS_STATE> ltblILLNESS_STATE { get; set; }
        public virtual DbSet<viewABSENCE_BOOKING_ILL> viewABSENCE_BOOKING_ILL { get; set; }
        public virtual DbSet<viewABSENCE_BOOKING_DIRECT> viewABSENCE_BOOKING_DIRECT { get; set; }
        public virtual DbSet<viewABSENCE_BOOKING_APP> viewABSENCE_BOOKING_APP { get; set; }

        /// <summary>
        /// The signed-in user's row: none when no user is set.
        /// </summary>
        public IQueryable<viewLOGINDATA> viewLOGINDATA
        {
            get
            {
                // Copying the fields into locals fixes their values at the moment the property is
                // read. The returned query goes to the database only when enumerated, and it then
                // uses this user name and deputy even if the fields change later; each enumeration
                // runs the query again.
                string userName = currentUserName;
                // The deputy is worked out in C# and passed in as a constant: deputyId 17 gives
                // PersonDeputyId 17, while 0 or any negative value gives null.
                int? deputy = deputyId > 0 ? deputyId : (int?)null;
                // The projection builds viewLOGINDATA objects from tblUSER columns (UserId from
                // Id, PersonId from refPerson), so the context does not track them and changing
                // them saves nothing. If several users share the name, one object is returned for
                // each.
                return tblUSER.Where(t => t.UserName == userName)
                    .Select(t => new viewLOGINDATA { UserId = t.Id, PersonId = t.refPerson, UserName = t.UserName, PersonDeputyId = deputy });
            }
        }

        /// <summary>
        /// EF calls this while building the model for the context type and then caches the model,
        /// so the rules below apply to every instance. HasRequired marks a non-nullable foreign key
        /// and HasOptional a nullable one; a WithMany() or WithRequired() without an argument means
        /// the other side has no navigation property.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Without this convention EF would look for pluralized table names; removing it makes
            // each table name default to the entity class name.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            // tblFUNCTION is keyed by No instead of a conventional Id, and
            // DatabaseGeneratedOption.None means the database does not generate it, so code must
            // set No itself before inserting a row.
            modelBuilder.Entity<tblFUNCTION>().HasKey(t => t.No).Property(t => t.No).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // EF's cascade delete convention stays on for required relationships like these: when
            // a principal such as a person is deleted, its dependents loaded in the context are
            // marked deleted with it rather than left pointing at a missing row.
            modelBuilder.Entity<tblPERSON>().HasRequired(t => t.tblREGION).WithMany(t => t.tblPERSON).HasForeignKey(t => t.refRegion);
            modelBuilder.Entity<tblEMPLOYEE>().HasRequired(t => t.tblPERSON).WithMany(t => t.tblEMPLOYEE).HasForeignKey(t => t.refPerson);
            modelBuilder.Entity<tblUSER>().HasRequired(t => t.tblPERSON).WithMany(t => t.tblUSER).HasForeignKey(t => t.refPerson);
            modelBuilder.Entity<ltblPERSON_GROUPS>().HasRequired(t => t.tblPERSON).WithMany(t => t.ltblPERSON_GROUPS).HasForeignKey(t => t.refPerson);
            modelBuilder.Entity<tblACCESS_KEY>().HasRequired(t => t.tblPERSON).WithMany(t => t.tblACCESS_KEY).HasForeignKey(t => t.refPerson);
            modelBuilder.Entity<tblAC_PERSON>().HasRequired(t => t.tblPERSON).WithMany(t => t.tblAC_PERSON).HasForeignKey(t => t.refPerson);
            modelBuilder.Entity<tblCALC_ACCOUNT>().HasRequired(t => t.tblPERSON).WithMany(t => t.tblCALC_ACCOUNT).HasForeignKey(t => t.refPerson);
            modelBuilder.Entity<tblFREEFIELD_PERSON>().HasRequired(t => t.tblPERSON).WithMany(t => t.tblFREEFIELD_PERSON).HasForeignKey(t => t.refPerson);
            // In these optional relationships refPerson may be null, and when a person is deleted
            // EF sets refPerson to null on loaded e-mail, calendar-address and tblTREC_PROFILE
            // rows instead of deleting them.
            modelBuilder.Entity<tblEMAIL>().HasOptional(t => t.tblPERSON).WithMany(t => t.tblEMAIL).HasForeignKey(t => t.refPerson);
            modelBuilder.Entity<tblCALENDAR_ADDRESS>().HasOptional(t => t.tblPERSON).WithMany(t => t.tblCALENDAR_ADDRESS).HasForeignKey(t => t.refPerson);
            modelBuilder.Entity<tblTREC_PROFILE>().HasOptional(t => t.tblPERSON).WithMany(t => t.tblTREC_PROFILE).HasForeignKey(t => t.refPerson);
            // An e-mail, calendar-address or tblTREC_PROFILE row can reference a person, a group
            // or both through separate nullable keys; nothing in the model requires exactly one of
            // them.
            modelBuilder.Entity<tblEMAIL>().HasOptional(t => t.tblGROUP).WithMany(t => t.tblEMAIL).HasForeignKey(t => t.refGroup);
            modelBuilder.Entity<tblCALENDAR_ADDRESS>().HasOptional(t => t.tblGROUP).WithMany(t => t.tblCALENDAR_ADDRESS).HasForeignKey(t => t.refGroup);
            // WillCascadeOnDelete turns on cascading for this optional link only: deleting a group
            // marks its loaded tblTREC_PROFILE rows deleted, whereas deleting a person leaves them
            // in place with refPerson set to null.
            modelBuilder.Entity<tblTREC_PROFILE>().HasOptional(t => t.tblGROUP).WithMany(t => t.tblTREC_PROFILE).HasForeignKey(t => t.refGroup).WillCascadeOnDelete();
            modelBuilder.Entity<ltblPERSON_GROUPS>().HasRequired(t => t.tblGROUP).WithMany(t => t.ltblPERSON_GROUPS).HasForeignKey(t => t.refGroup);
            modelBuilder.Entity<tblFREEFIELD_GROUP>().HasRequired(t => t.tblGROUP).WithMany(t => t.tblFREEFIELD_GROUP).HasForeignKey(t => t.refGroup);
            modelBuilder.Entity<tblSUPERVISOR>().HasOptional(t => t.tblGROUP).WithMany(t => t.tblSUPERVISOR).HasForeignKey(t => t.refGroup);
            modelBuilder.Entity<ltblPERSON_APPLICATIONGROUPS>().HasRequired(t => t.tblGROUP).WithMany(t => t.ltblPERSON_APPLICATIONGROUPS).HasForeignKey(t => t.refGroup);
            modelBuilder.Entity<ltblAC_PROFILE>().HasOptional(t => t.tblGROUP).WithMany(t => t.ltblAC_PROFILE).HasForeignKey(t => t.refGroup);
            modelBuilder.Entity<ltblPERSON_MESSAGEPROFILE>().HasOptional(t => t.tblGROUP).WithMany(t => t.ltblPERSON_MESSAGEPROFILE).HasForeignKey(t => t.refGroup);
            modelBuilder.Entity<tblUSER_TOTP>().HasRequired(t => t.tblUSER).WithMany(t => t.tblUSER_TOTP).HasForeignKey(t => t.refUser);
            modelBuilder.Entity<tblUSER_HISTORY>().HasRequired(t => t.tblUSER).WithMany(t => t.tblUSER_HISTORY).HasForeignKey(t => t.refUser);
            // tblUSER has no navigation back to its profile; refUserProfile is nullable, so a user
            // may have no profile, while each ltblUSERPROFILE_FUNCTION row must belong to one.
            modelBuilder.Entity<tblUSERPROFILE>().HasMany(t => t.tblUSER).WithOptional().HasForeignKey(t => t.refUserProfile);
            modelBuilder.Entity<tblUSERPROFILE>().HasMany(t => t.ltblUSERPROFILE_FUNCTION).WithRequired().HasForeignKey(t => t.refUserProfile);
            // Every schedule belongs to exactly one tblTREC_PROFILE through refTRecProfile,
            // whereas a supervisor row may leave its refTrecProfile empty.
            modelBuilder.Entity<tblSCHEDULE>().HasRequired(t => t.tblTREC_PROFILE).WithMany(t => t.tblSCHEDULE).HasForeignKey(t => t.refTRecProfile);
            modelBuilder.Entity<tblSUPERVISOR>().HasOptional(t => t.tblTREC_PROFILE).WithMany(t => t.tblSUPERVISOR).HasForeignKey(t => t.refTrecProfile);
            modelBuilder.Entity<tblTREC_PROFILE>().HasMany(t => t.ltblTREC_PROFILE_WP_RECOGNITION).WithRequired().HasForeignKey(t => t.refTRecProfile);
            // The leave, decimal and int value rows, the string rows configured further down and
            // the tblSCHEDULE_MULTIPLE rows all hang off the schedule by refSchedule, so loaded
            // ones are deleted with it.
            modelBuilder.Entity<tblSCHEDULE>().HasMany(t => t.ltblSCHEDULE_LEAVE).WithRequired().HasForeignKey(t => t.refSchedule);
            modelBuilder.Entity<tblSCHEDULE>().HasMany(t => t.ltblSCHEDULE_DECIMAL).WithRequired().HasForeignKey(t => t.refSchedule);
            modelBuilder.Entity<tblSCHEDULE>().HasMany(t => t.ltblSCHEDULE_INT).WithRequired().HasForeignKey(t => t.refSchedule);
            modelBuilder.Entity<tblSCHEDULE>().HasMany(t => t.tblSCHEDULE_MULTIPLE).WithRequired().HasForeignKey(t => t.refSchedule);
            // A tblSCHEDULE_MULTIPLE row owns its ltblSCHEDULE_CALCULATION rows, so loaded ones
            // are deleted with it.
            modelBuilder.Entity<tblSCHEDULE_MULTIPLE>().HasMany(t => t.ltblSCHEDULE_CALCULATION).WithRequired().HasForeignKey(t => t.refScheduleMultiple);
            modelBuilder.Entity<tblCALCULATION>().HasMany(t => t.ltblCALC_EXT_ABSENCE).WithRequired().HasForeignKey(t => t.refCalculation);
            // The link row needs an absence, but tblABSENCE has no collection of these rows, so
            // they can be reached only from the calculation side or by querying the set.
            modelBuilder.Entity<ltblCALC_EXT_ABSENCE>().HasRequired(t => t.tblABSENCE).WithMany().HasForeignKey(t => t.refAbsence);
            modelBuilder.Entity<tblCALC_ACCOUNT>().HasRequired(t => t.tblCALCULATION).WithMany(t => t.tblCALC_ACCOUNT).HasForeignKey(t => t.refCalculation);
            modelBuilder.Entity<tblCALC_ACC_BALANCE>().HasRequired(t => t.tblCALC_ACCOUNT).WithMany(t => t.tblCALC_ACC_BALANCE).HasForeignKey(t => t.refCalcAccount);
            modelBuilder.Entity<tblFREE_FIELD>().HasMany(t => t.tblFREEFIELD_PERSON).WithRequired().HasForeignKey(t => t.refFreeField);
            modelBuilder.Entity<tblFREE_FIELD>().HasMany(t => t.tblFREEFIELD_GROUP).WithRequired().HasForeignKey(t => t.refFreeField);
            modelBuilder.Entity<tblFREE_FIELD>().HasMany(t => t.tblFREEFIELD_ABSENCE).WithRequired().HasForeignKey(t => t.refFreeField);
            modelBuilder.Entity<tblFREE_FIELD>().HasMany(t => t.tblFREEFIELD_PROJECT).WithRequired().HasForeignKey(t => t.refFreeField);
            modelBuilder.Entity<tblFREE_FIELD>().HasMany(t => t.tblFREEFIELD_WORKOPERATION).WithRequired().HasForeignKey(t => t.refFreeField);
            modelBuilder.Entity<tblFREE_FIELD>().HasMany(t => t.tblFREEFIELD_CALCULATION).WithRequired(t => t.tblFREE_FIELD).HasForeignKey(t => t.refFreeField);
            modelBuilder.Entity<tblFREE_FIELD>().HasMany(t => t.tblFREEFIELD_SURCHARGE).WithRequired(t => t.tblFREE_FIELD).HasForeignKey(t => t.refFreeField);
            modelBuilder.Entity<tblFREE_FIELD>().HasMany(t => t.tblFREEFIELD_WORKING_PROFILE).WithRequired().HasForeignKey(t => t.refFreeField);
            // Self-referencing many-to-many through ltblGROUP_GROUP: for a group G, G.tblGROUP1
            // holds the groups stored as refParentGroup in rows whose refGroup is G, and tblGROUP2
            // holds the groups listed as refGroup against G as parent. The join table has no
            // entity class; adding to or removing from either collection inserts or deletes its
            // rows on SaveChanges.
            modelBuilder.Entity<tblGROUP>().HasMany(t => t.tblGROUP1).WithMany(t => t.tblGROUP2).Map(m => m.ToTable("ltblGROUP_GROUP").MapLeftKey("refGroup").MapRightKey("refParentGroup"));
            // Schedules reach working profiles and holiday profiles through join tables with no
            // entity class; MapLeftKey names the column holding the schedule's key and MapRightKey
            // the column holding the other side's.
            modelBuilder.Entity<tblSCHEDULE>().HasMany(t => t.tblWORKING_PROFILE).WithMany(t => t.tblSCHEDULE).Map(m => m.ToTable("ltblSCHEDULE_WORKING_PROFILE").MapLeftKey("refSchedule").MapRightKey("refWorkingProfile"));
            modelBuilder.Entity<tblSCHEDULE>().HasMany(t => t.tblHOLIDAY_PROFILE).WithMany(t => t.tblSCHEDULE).Map(m => m.ToTable("ltblSCHEDULE_HOLIDAY_PROFILE").MapLeftKey("refSchedule").MapRightKey("refHolidayProfile"));
            modelBuilder.Entity<tblPARTNER>().HasOptional(t => t.tblREGISTRATIONDATA).WithMany(t => t.tblPARTNER).HasForeignKey(t => t.refRegistrationData);
            modelBuilder.Entity<tblLICENSETOKEN>().HasRequired(t => t.tblLICENSE).WithMany(t => t.tblLICENSETOKEN).HasForeignKey(t => t.refLicense);
            modelBuilder.Entity<tblPERSON>().HasMany(t => t.tblAUTO_RESPONDER).WithRequired().HasForeignKey(t => t.refPerson);
            modelBuilder.Entity<tblSCHEDULED_REPORT>().HasRequired(t => t.tblREPORT_XTRA_STORAGE).WithMany().HasForeignKey(t => t.refREPORT_XTRA_STORAGE);
            // Here the attachment is the left side, so in ltblPERSON_FILEATTACHMENT
            // refFileAttachment holds the attachment and refPerson the person.
            modelBuilder.Entity<tblFILEATTACHMENT>().HasMany(t => t.tblPERSON).WithMany(t => t.tblFILEATTACHMENT).Map(m => m.ToTable("ltblPERSON_FILEATTACHMENT").MapLeftKey("refFileAttachment").MapRightKey("refPerson"));
            modelBuilder.Entity<tblWORKING_PROFILE>().HasMany(t => t.tblWORKING_DAY).WithRequired(t => t.tblWORKING_PROFILE).HasForeignKey(t => t.refWorkingProfile);
            // tblWP_RECOGNITION_RANGETIME has two parents: the working profile is optional here,
            // while its tblWORKING_PROFILE_RECOGNITION, configured further down, is required, so a
            // range time row always belongs to a recognition and may also name a working profile.
            modelBuilder.Entity<tblWORKING_PROFILE>().HasMany(t => t.tblWP_RECOGNITION_RANGETIME).WithOptional(t => t.tblWORKING_PROFILE).HasForeignKey(t => t.refWorkingProfile);
            // Daily balances may name a working profile through a nullable key but have no
            // navigation to it.
            modelBuilder.Entity<tblWORKING_PROFILE>().HasMany(t => t.tblDAILY_BALANCE).WithOptional().HasForeignKey(t => t.refWorkingProfile);
            modelBuilder.Entity<tblWORKING_PROFILE>().HasMany(t => t.tblFREEFIELD_WORKING_PROFILE).WithRequired().HasForeignKey(t => t.refWorkingProfile);
            modelBuilder.Entity<tblWORKING_DAY>().HasMany(t => t.tblRANGETIME).WithRequired().HasForeignKey(t => t.refWorkingDay);
            // Break times are shared between working days through ltblWORKING_DAY_BREAKTIME, so
            // deleting a working day removes its join rows but not the break times themselves.
            modelBuilder.Entity<tblWORKING_DAY>().HasMany(t => t.tblBREAKTIME).WithMany(t => t.tblWORKING_DAY).Map(m => m.ToTable("ltblWORKING_DAY_BREAKTIME").MapLeftKey("refWorkingDay").MapRightKey("refBreaktime"));
            modelBuilder.Entity<tblSHIFTWORK_PROFILE>().HasMany(t => t.tblSHIFTWORK_WEEK).WithRequired().HasForeignKey(t => t.refShiftworkProfile);
            modelBuilder.Entity<tblWORKING_PROFILE_RECOGNITION>().HasMany(t => t.tblWP_RECOGNITION_RANGETIME).WithRequired(t => t.tblWORKING_PROFILE_RECOGNITION).HasForeignKey(t => t.refWorkingProfileRecognition);
            modelBuilder.Entity<tblWORKING_PROFILE_RECOGNITION>().HasMany(t => t.ltblTREC_PROFILE_WP_RECOGNITION).WithRequired(t => t.tblWORKING_PROFILE_RECOGNITION).HasForeignKey(t => t.refWorkingProfileRecognition);
            modelBuilder.Entity<tblHOLIDAY_PROFILE>().HasMany(t => t.tblHOLIDAY).WithRequired(t => t.tblHOLIDAY_PROFILE).HasForeignKey(t => t.refHolidayProfile);
            // A ltblDAILY_SURCHARGES row must belong to a surcharge and may also point to a
            // holiday; deleting a holiday nulls refHoliday on loaded rows, while deleting a
            // surcharge deletes them.
            modelBuilder.Entity<tblHOLIDAY>().HasMany(t => t.ltblDAILY_SURCHARGES).WithOptional().HasForeignKey(t => t.refHoliday);
            modelBuilder.Entity<tblSURCHARGE>().HasMany(t => t.ltblDAILY_SURCHARGES).WithRequired().HasForeignKey(t => t.refSurcharge);
            modelBuilder.Entity<tblSURCHARGE>().HasMany(t => t.tblFREEFIELD_SURCHARGE).WithRequired().HasForeignKey(t => t.refSurcharge);
            // The calculation's surcharges and classes are plain many-to-many lists held in
            // ltblCALC_EXT_SURCHARGE and ltblCALC_CLASS, with refCalculation as the left key.
            modelBuilder.Entity<tblCALCULATION>().HasMany(t => t.tblSURCHARGE).WithMany(t => t.tblCALCULATION).Map(m => m.ToTable("ltblCALC_EXT_SURCHARGE").MapLeftKey("refCalculation").MapRightKey("refSurcharge"));
            modelBuilder.Entity<tblCALCULATION>().HasMany(t => t.tblCLASS).WithMany(t => t.tblCALCULATION).Map(m => m.ToTable("ltblCALC_CLASS").MapLeftKey("refCalculation").MapRightKey("refClass"));
            modelBuilder.Entity<tblCALCULATION>().HasMany(t => t.ltblCALC_EXT_PROJECT).WithRequired().HasForeignKey(t => t.refCalculation);
            modelBuilder.Entity<tblCALCULATION>().HasMany(t => t.ltblCALC_EXT_CALCULATION).WithRequired().HasForeignKey(t => t.refCalculation);
            modelBuilder.Entity<tblCALCULATION>().HasMany(t => t.tblCALCULATION_OUT).WithRequired().HasForeignKey(t => t.refCalculation);
            modelBuilder.Entity<tblCALCULATION>().HasMany(t => t.tblFREEFIELD_CALCULATION).WithRequired().HasForeignKey(t => t.refCalculation);
            modelBuilder.Entity<tblCALC_ACCOUNT>().HasMany(t => t.tblCALC_ACC_PERIOD).WithRequired(t => t.tblCALC_ACCOUNT).HasForeignKey(t => t.refCalcAccount);
            // Cascading is switched off for the required project of a project booking, so EF does
            // not delete a project's bookings with it; they have to be deleted or moved to another
            // project first.
            modelBuilder.Entity<tblPROJECT>().HasMany(t => t.tblPROJECT_BOOKING).WithRequired(t => t.tblPROJECT).HasForeignKey(t => t.refProject).WillCascadeOnDelete(false);
            // The work operation of a project booking is optional; deleting a work operation sets
            // refWorkOperations to null on the loaded bookings.
            modelBuilder.Entity<tblWORK_OPERATIONS>().HasMany(t => t.tblPROJECT_BOOKING).WithOptional(t => t.tblWORK_OPERATIONS).HasForeignKey(t => t.refWorkOperations);
            // Projects and work operations are linked many-to-many through
            // ltblPROJECT_WORKOPERATION, while their group lists use join tables with no
            // navigation back from tblGROUP.
            modelBuilder.Entity<tblPROJECT>().HasMany(t => t.tblWORK_OPERATIONS).WithMany(t => t.tblPROJECT).Map(m => m.ToTable("ltblPROJECT_WORKOPERATION").MapLeftKey("refProject").MapRightKey("refWorkOperation"));
            modelBuilder.Entity<tblPROJECT>().HasMany(t => t.tblGROUP).WithMany().Map(m => m.ToTable("ltblPROJECT_GROUP").MapLeftKey("refProject").MapRightKey("refGroup"));
            modelBuilder.Entity<tblWORK_OPERATIONS>().HasMany(t => t.tblGROUP).WithMany().Map(m => m.ToTable("ltblWORKOPERATION_GROUP").MapLeftKey("refWorkOperation").MapRightKey("refGroup"));
            modelBuilder.Entity<tblPROJECT>().HasMany(t => t.tblFREEFIELD_PROJECT).WithRequired().HasForeignKey(t => t.refProject);
            modelBuilder.Entity<tblWORK_OPERATIONS>().HasMany(t => t.tblFREEFIELD_WORKOPERATION).WithRequired().HasForeignKey(t => t.refWorkOperation);
            modelBuilder.Entity<tblREPORT_XTRA_STORAGE>().HasMany(t => t.ltblREPORTPERMISSION).WithRequired().HasForeignKey(t => t.refReport);
            modelBuilder.Entity<tblWAGEEXPORTPROFILE>().HasMany(t => t.ltblWAGEEXPORT_PERSON_GROUP).WithRequired().HasForeignKey(t => t.refWageExportProfile);
            modelBuilder.Entity<tblWAGEEXPORTPROFILE>().HasMany(t => t.tblWAGEEXPORTPARAMETER).WithRequired().HasForeignKey(t => t.refWageExportProfile);
            modelBuilder.Entity<tblWAGEEXPORTPARAMETER>().HasMany(t => t.ltblWAGEEXPORT_ABSENCE).WithRequired().HasForeignKey(t => t.refWageExportParameter);
            modelBuilder.Entity<tblWAGEEXPORTPARAMETER>().HasMany(t => t.ltblWAGEEXPORT_CALCULATION).WithRequired().HasForeignKey(t => t.refWageExportParameter);
            modelBuilder.Entity<tblPERSON>().HasMany(t => t.ltblPERSON_MESSAGEPROFILE).WithOptional().HasForeignKey(t => t.refPerson);
            // A booking must belong to a person, and the extension, absence, project and
            // evaluation rows below must each belong to a booking; with the cascade convention on
            // these, deleting a booking marks its loaded child rows deleted.
            modelBuilder.Entity<tblBOOKING>().HasRequired(t => t.tblPERSON).WithMany().HasForeignKey(t => t.refPerson);
            modelBuilder.Entity<tblBOOKING>().HasMany(t => t.tblBOOKING_EXT).WithRequired().HasForeignKey(t => t.refBooking);
            modelBuilder.Entity<tblBOOKING>().HasMany(t => t.tblABSENCE_BOOKING).WithRequired().HasForeignKey(t => t.refBooking);
            modelBuilder.Entity<tblBOOKING>().HasMany(t => t.tblPROJECT_BOOKING).WithRequired().HasForeignKey(t => t.refBooking);
            modelBuilder.Entity<tblBOOKING>().HasMany(t => t.tblBOOKING_EVAL).WithRequired().HasForeignKey(t => t.refBooking);
            // Cascading is off for the absence of an absence booking, so deleting an absence does
            // not delete the bookings that use it; absence applications, illnesses and correction
            // working profiles below are set up the same way.
            modelBuilder.Entity<tblABSENCE_BOOKING>().HasRequired(t => t.tblABSENCE).WithMany().HasForeignKey(t => t.refAbsence).WillCascadeOnDelete(false);
            modelBuilder.Entity<tblABSENCE_BOOKING>().HasMany(t => t.tblABSAPP_BOOKING).WithRequired().HasForeignKey(t => t.refAbsenceBooking);
            // A mail owns its receivers and attachments, and each receiver owns its history rows,
            // so a mail's history is reached mail, then receiver, then history.
            modelBuilder.Entity<tblMAIL>().HasMany(t => t.ltblMAIL_RECEIVER).WithRequired(t => t.tblMAIL).HasForeignKey(t => t.refMail);
            modelBuilder.Entity<tblMAIL>().HasMany(t => t.ltblMAIL_ATTACHMENT).WithRequired().HasForeignKey(t => t.refMail);
            modelBuilder.Entity<ltblMAIL_RECEIVER>().HasMany(t => t.ltblMAIL_HISTORY).WithRequired(t => t.ltblMAIL_RECEIVER).HasForeignKey(t => t.refMailReceiver);
            modelBuilder.Entity<tblMESSAGEPROFILE>().HasMany(t => t.ltblGROUP_MESSAGEPROFILE).WithRequired().HasForeignKey(t => t.refMessageProfile);
            modelBuilder.Entity<tblMESSAGEPROFILE>().HasMany(t => t.ltblPERSON_MESSAGEPROFILE).WithRequired().HasForeignKey(t => t.refMessageProfile);
            modelBuilder.Entity<tblNOTIFICATION_EVENT>().HasMany(t => t.tblNOTIFICATION_TEXT).WithRequired().HasForeignKey(t => t.refEvent);
            modelBuilder.Entity<tblNOTIFICATION_EVENT>().HasMany(t => t.ltblNOTIFICATION_EMAIL).WithRequired().HasForeignKey(t => t.refEvent);
            modelBuilder.Entity<tblNOTIFICATION_EVENT>().HasMany(t => t.tblGROUP).WithMany().Map(m => m.ToTable("ltblNOTIFICATION_EVENT_GROUP").MapLeftKey("refEvent").MapRightKey("refGroup"));
            // A notification must reference its event, but tblNOTIFICATION_EVENT has no collection
            // of notifications.
            modelBuilder.Entity<tblNOTIFICATION>().HasRequired(t => t.tblNOTIFICATION_EVENT).WithMany().HasForeignKey(t => t.refEvent);
            modelBuilder.Entity<tblNOTIFICATION>().HasMany(t => t.ltblNOTIFICATION_HISTORY).WithRequired().HasForeignKey(t => t.refNotification);
            // refStatePerson is nullable and has no inverse on tblPERSON; deleting a person nulls
            // it on loaded messages.
            modelBuilder.Entity<tblAPPLICATIONMESSAGE>().HasOptional(t => t.tblPERSON).WithMany().HasForeignKey(t => t.refStatePerson);

            // Devices, offline bookings and the access control.
            modelBuilder.Entity<tblDEVICE>().HasMany(t => t.tblDEVICE_TSERVER).WithRequired(t => t.tblDEVICE).HasForeignKey(t => t.refDevice);
            // The device owns its tblDEVICE_TSERVER, tblDEVICE_TCBONO, display-line,
            // access-control-settings and licensing rows, each required and navigable in both
            // directions.
            modelBuilder.Entity<tblDEVICE>().HasMany(t => t.tblDEVICE_TCBONO).WithRequired(t => t.tblDEVICE).HasForeignKey(t => t.refDevice);
            modelBuilder.Entity<tblDEVICE>().HasMany(t => t.tblDEVICE_DISPLAYLINE).WithRequired(t => t.tblDEVICE).HasForeignKey(t => t.refDevice);
            modelBuilder.Entity<tblDEVICE>().HasMany(t => t.tblDEVICE_AC_SETTINGS).WithRequired(t => t.tblDEVICE).HasForeignKey(t => t.refDevice);
            modelBuilder.Entity<tblDEVICE>().HasMany(t => t.tblDEVICE_LICENSING).WithRequired(t => t.tblDEVICE).HasForeignKey(t => t.refDevice);
            // Device commands require a device, but unlike the rows above, the device has no
            // collection of them.
            modelBuilder.Entity<tblDEVICE_COMMAND>().HasRequired(t => t.tblDEVICE).WithMany().HasForeignKey(t => t.refDevice);
            // Subdevices and tblAC_ACCESS rows may exist without a device; refDevice is nullable
            // and is set to null on loaded rows when their device is deleted.
            modelBuilder.Entity<tblDEVICE>().HasMany(t => t.tblSUBDEVICE).WithOptional(t => t.tblDEVICE).HasForeignKey(t => t.refDevice);
            modelBuilder.Entity<tblDEVICE>().HasMany(t => t.tblAC_ACCESS).WithOptional(t => t.tblDEVICE).HasForeignKey(t => t.refDevice);
            // A device's project and group lists are stored in ltblDEVICE_PROJECT and
            // ltblDEVICE_GROUP; neither tblPROJECT nor tblGROUP gets a collection of devices.
            modelBuilder.Entity<tblDEVICE>().HasMany(t => t.tblPROJECT).WithMany().Map(m => m.ToTable("ltblDEVICE_PROJECT").MapLeftKey("refDevice").MapRightKey("refProject"));
            modelBuilder.Entity<tblDEVICE>().HasMany(t => t.tblGROUP).WithMany().Map(m => m.ToTable("ltblDEVICE_GROUP").MapLeftKey("refDevice").MapRightKey("refGroup"));
            modelBuilder.Entity<tblACCESS_KEY>().HasMany(t => t.ltblACCESS_PIN).WithRequired(t => t.tblACCESS_KEY).HasForeignKey(t => t.refAccessKey);
            modelBuilder.Entity<tblAC_ACCESS>().HasMany(t => t.tblAC_BOOKING).WithOptional(t => t.tblAC_ACCESS).HasForeignKey(t => t.refAcAccess);
            // Access-control rights form many-to-many layers: accesses are grouped through
            // ltblAC_ACCESSGROUP_ACCESS, permissions through ltblAC_PERMISSIONGROUP_PERMISSION,
            // and ltblAC_ACCESS_PERMISSION links single accesses to permissions.
            modelBuilder.Entity<tblAC_ACCESS>().HasMany(t => t.tblAC_PERMISSION).WithMany(t => t.tblAC_ACCESS).Map(m => m.ToTable("ltblAC_ACCESS_PERMISSION").MapLeftKey("refAcAccess").MapRightKey("refAcPermission"));
            modelBuilder.Entity<tblAC_ACCESSGROUP>().HasMany(t => t.tblAC_ACCESS).WithMany(t => t.tblAC_ACCESSGROUP).Map(m => m.ToTable("ltblAC_ACCESSGROUP_ACCESS").MapLeftKey("refAcAccessGroup").MapRightKey("refAcAccess"));
            modelBuilder.Entity<tblAC_PERMISSIONGROUP>().HasMany(t => t.tblAC_PERMISSION).WithMany(t => t.tblAC_PERMISSIONGROUP).Map(m => m.ToTable("ltblAC_PERMISSIONGROUP_PERMISSION").MapLeftKey("refAcPermissionGroup").MapRightKey("refAcPermission"));
            // A permission may use a holiday profile, with no collection of permissions on the
            // profile.
            modelBuilder.Entity<tblAC_PERMISSION>().HasOptional(t => t.tblHOLIDAY_PROFILE).WithMany().HasForeignKey(t => t.refHolidayProfile);
            // Each ltblAC_PROFILE row ties one profile name to one access group and one permission
            // group, and optionally to a group through the nullable refGroup configured earlier.
            modelBuilder.Entity<ltblAC_PROFILE>().HasRequired(t => t.tblAC_PROFILENAME).WithMany(t => t.ltblAC_PROFILE).HasForeignKey(t => t.refACProfileName);
            modelBuilder.Entity<ltblAC_PROFILE>().HasRequired(t => t.tblAC_ACCESSGROUP).WithMany(t => t.ltblAC_PROFILE).HasForeignKey(t => t.refAcAccessGroup);
            modelBuilder.Entity<ltblAC_PROFILE>().HasRequired(t => t.tblAC_PERMISSIONGROUP).WithMany(t => t.ltblAC_PROFILE).HasForeignKey(t => t.refAcPermissionGroup);

            // The time recording pages.
            modelBuilder.Entity<ltblSCHEDULE_CALCULATION>().HasRequired(t => t.tblCALCULATION).WithMany().HasForeignKey(t => t.refCalculation);
            // Schedule string values hang off the schedule like the other value rows, and each
            // ltblSCHEDULE_CALCULATION row must point to a tblCALCULATION, so together with the
            // earlier rule it joins a tblSCHEDULE_MULTIPLE row to a calculation.
            modelBuilder.Entity<tblSCHEDULE>().HasMany(t => t.ltblSCHEDULE_STRING).WithRequired().HasForeignKey(t => t.refSchedule);
            // A period balance requires an account period, which has no collection of balances.
            modelBuilder.Entity<tblCALC_PERIOD_BALANCE>().HasRequired(t => t.tblCALC_ACC_PERIOD).WithMany().HasForeignKey(t => t.refCalcAccPeriod);

            // A correction booking row must belong to its correction application, which lists
            // these rows in its ltblCORRAPP_BOOKING collection.
            modelBuilder.Entity<ltblCORRAPP_BOOKING>().HasRequired(t => t.tblCORRAPP).WithMany(t => t.ltblCORRAPP_BOOKING).HasForeignKey(t => t.refCorrApp);
            // The absence and correction applications.
            modelBuilder.Entity<tblABSAPP>().HasRequired(t => t.tblPERSON).WithMany().HasForeignKey(t => t.refPerson);
            // An absence application needs a person and an absence; deleting a person cascades to
            // its loaded applications, while deleting an absence does not.
            modelBuilder.Entity<tblABSAPP>().HasRequired(t => t.tblABSENCE).WithMany().HasForeignKey(t => t.refAbsence).WillCascadeOnDelete(false);
            modelBuilder.Entity<tblABSAPP>().HasMany(t => t.tblABSAPP_DETAILS).WithRequired(t => t.tblABSAPP).HasForeignKey(t => t.refAbsApp);
            modelBuilder.Entity<tblABSAPP>().HasMany(t => t.tblABSAPP_HISTORY).WithRequired().HasForeignKey(t => t.refAbsApp);
            // The person on a history row is required but not cascaded, so deleting a person does
            // not remove history entries through this key; they still go with their application
            // through the cascade on refAbsApp.
            modelBuilder.Entity<tblABSAPP_HISTORY>().HasRequired(t => t.tblPERSON).WithMany().HasForeignKey(t => t.refPerson).WillCascadeOnDelete(false);
            // A correction application needs a person and owns its history, break-rule, evaluation
            // and working-profile rows, which are deleted with it when loaded.
            modelBuilder.Entity<tblCORRAPP>().HasRequired(t => t.tblPERSON).WithMany().HasForeignKey(t => t.refPerson);
            modelBuilder.Entity<tblCORRAPP>().HasMany(t => t.tblCORRAPP_HISTORY).WithRequired(t => t.tblCORRAPP).HasForeignKey(t => t.refCorrApp);
            modelBuilder.Entity<tblCORRAPP>().HasMany(t => t.ltblCORRAPP_BREAKRULE).WithRequired().HasForeignKey(t => t.refCorrApp);
            modelBuilder.Entity<tblCORRAPP>().HasMany(t => t.ltblCORRAPP_EVALUATION).WithRequired().HasForeignKey(t => t.refCorrApp);
            modelBuilder.Entity<tblCORRAPP>().HasMany(t => t.ltblCORRAPP_WORKING_PROFILE).WithRequired().HasForeignKey(t => t.refCorrApp);
            // The working profile of a correction row is required but not cascaded, so EF does not
            // delete these rows when a working profile is deleted.
            modelBuilder.Entity<ltblCORRAPP_WORKING_PROFILE>().HasRequired(t => t.tblWORKING_PROFILE).WithMany().HasForeignKey(t => t.refWorkingProfile).WillCascadeOnDelete(false);
            // A supervisor row may name a person, a group or a tblTREC_PROFILE, each through its
            // own nullable key.
            modelBuilder.Entity<tblSUPERVISOR>().HasOptional(t => t.tblPERSON).WithMany().HasForeignKey(t => t.refPerson);
            modelBuilder.Entity<tblPERSON>().HasMany(t => t.ltblPERSON_APPLICATIONGROUPS).WithRequired().HasForeignKey(t => t.refPerson);

            // Illnesses.
            modelBuilder.Entity<tblILLNESS>().HasRequired(t => t.tblPERSON).WithMany().HasForeignKey(t => t.refPerson);
            // An illness requires a person and an absence; only the person side cascades, and the
            // messages and states below belong to the illness.
            modelBuilder.Entity<tblILLNESS>().HasRequired(t => t.tblABSENCE).WithMany().HasForeignKey(t => t.refAbsence).WillCascadeOnDelete(false);
            modelBuilder.Entity<tblILLNESS>().HasMany(t => t.ltblILLNESS_MESSAGE).WithRequired().HasForeignKey(t => t.refIllness);
            modelBuilder.Entity<tblILLNESS>().HasMany(t => t.ltblILLNESS_STATE).WithRequired(t => t.tblILLNESS).HasForeignKey(t => t.refIllness);
            // Files attached to an illness state go through ltblILLNESS_STATE_FILEATTACHMENT, with
            // no collection of states on tblFILEATTACHMENT; the same file row may also be linked
            // to persons through ltblPERSON_FILEATTACHMENT.
            modelBuilder.Entity<ltblILLNESS_STATE>().HasMany(t => t.tblFILEATTACHMENT).WithMany().Map(m => m.ToTable("ltblILLNESS_STATE_FILEATTACHMENT").MapLeftKey("refIllnessState").MapRightKey("refFileAttachment"));
        }

        /// <summary>
        /// The setting stored under the key.
        /// </summary>
        public virtual IEnumerable<uspGetSettings_Result> uspGetSettings(string key)
        {
            // AsNoTracking returns rows the context does not track, and ToList runs the query at
            // once, so the caller gets a filled list (empty when no row has the key) that later
            // changes to tblSETTINGS do not affect. Every row with the key is returned, in
            // whatever order the database yields them.
            return tblSETTINGS.AsNoTracking().Where(t => t.Key == key)
                .Select(t => new uspGetSettings_Result { Id = t.Id, Key = t.Key, StringValue = t.StringValue, IntValue = t.IntValue, BooleanValue = t.BooleanValue, TimestampValue = t.TimestampValue })
                .ToList();
        }

        /// <summary>
        /// Records the number of failed sign-ins of the user; the account is locked once the
        /// number reaches the allowed maximum (setting MaxLoginFailures, 5 when not set), until the
        /// persons page unlocks it (uspUnlockUser).
        /// </summary>
        public virtual void uspSetLoginFailure(string userName, int failures)
        {
            // The user is looked up by exact name; when none exists the call returns without
            // saving, so an unknown name changes nothing.
            var user = tblUSER.FirstOrDefault(t => t.UserName == userName);
            if (user == null)
                return;
            // The count is stored as given, not added to, so the caller passes the running total,
            // e.g. 3 after the third failure, and 0 resets it.
            user.FailedLogins = failures;
            // SaveChanges commits every pending change in this context, not only this user's row,
            // so unrelated edits made earlier on the same instance are saved here too.
            SaveChanges();
        }

        /// <summary>
        /// Sets a new password for the user of the person; the user no longer has to change it.
        /// </summary>
        public virtual void uspChangeUserPwd(int personId, string newPassword)
        {
            // First throws InvalidOperationException when the person has no user; if a person has
            // several users, whichever the database returns first is changed.
            var user = tblUSER.First(t => t.refPerson == personId);
            // The new password is written to the row as the result of UserPassword.Hash.
            user.PasswordHash = UserPassword.Hash(newPassword);
            user.PasswordReseted = false;
            // Clearing FailedLogins here means a password change also undoes any count recorded by
            // uspSetLoginFailure; the SaveChanges below likewise commits all pending changes of
            // the context.
            user.FailedLogins = 0;
            SaveChanges();
        }

        protected int MaxLoginFailures()
        {
            // This takes two queries: the first reads the setting's key name from the first row of
            // viewSettingsKeyname, the second reads the IntValue stored under that key.
            string key = viewSettingsKeyname.Select(t => t.KeyMaxLoginFailures).FirstOrDefault();
            // The fallback of 5 applies when no settings row has the key or its IntValue is null;
            // a stored 0 is returned as 0, not replaced.
            return tblSETTINGS.Where(t => t.Key == key).Select(t => t.IntValue).FirstOrDefault() ?? 5;
        }

        /// <summary>
        /// What the licences that are in force today allow. Only licences the licence server
        /// confirmed count: viewAllLicences holds no other (see tblLICENSE_CONFIRMATION), so a
        /// licence row without the server's confirmation leaves the installation NOT_LICENCED.
        /// </summary>
        public LicenseState GetLicenseState(bool hasValidCalLicence)
        {
            // All licences are loaded into memory and the date and name checks run in C#, so the
            // name comparisons below are exact and case-sensitive.
            var licences = viewAllLicences.AsNoTracking().ToList();
            // A licence stays valid through its expiration day: DateTime.Today is local midnight,
            // so one expiring today at 00:00 or any later time passes, while one that expired
            // yesterday does not.
            var valid = licences.Where(t => t.LicenseExpirationDate >= DateTime.Today).ToList();
            // An empty list gives NOT_LICENCED, and rows that are all expired give
            // LICENCE_EXPIRED; in both cases no feature bits are added and hasValidCalLicence is
            // ignored.
            if (valid.Count == 0)
                return licences.Count == 0 ? LicenseState.NOT_LICENCED : LicenseState.LICENCE_EXPIRED;

            // Starting from 0 means a valid licence of a kind not checked below still yields a
            // plain licensed state with no feature bits.
            LicenseState state = LicenseState.LICENCED;
            if (valid.Any(t => t.NameType == "SmallBusinessEditionTR"))
                state |= LicenseState.LICENCED_SERVER;
            if (valid.Any(t => t.NameType == "NFRLicence"))
                state |= LicenseState.VALID_FOR_TESTPURPOSE;
            // The trial type name is the enum member's name via ToString, so renaming that member
            // changes the string that must be stored in NameType.
            if (valid.Any(t => t.NameType == eLicenceType.FreeTestLicence.ToString()))
                state |= LicenseState.LICENCED_TRIAL_VERSION;
            // The calendar bit comes from the caller, not from any licence row, and is set only
            // when at least one licence is in force.
            if (hasValidCalLicence)
                state |= LicenseState.ExchCal;
            if (valid.Any(t => t.NameType == "AutoResponder"))
                state |= LicenseState.ExchAutoResp;
            // Several kinds can be valid at once, so their bits combine: a valid
            // SmallBusinessEditionTR and AutoResponder licence with hasValidCalLicence true give 4
            // | 32 | 64 = 100.
            return state;
        }
    }
}
