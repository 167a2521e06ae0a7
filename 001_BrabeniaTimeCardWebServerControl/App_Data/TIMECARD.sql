-- The time-recording database in SQLite's dialect. Run once, when the database file is missing;
-- @DataFolder is the folder of the database file. It holds what a first sign-in needs: the
-- program's own person, one administrator whose profile holds every right (user "admin",
-- password "admin", to be changed at the first sign-in), the settings the pages read, the
-- system's message profiles, and the profiles and calculation templates new persons start with.
-- Rights: tblFUNCTION holds one row per number of a Security.Function (1000 on), and
-- ltblUSERPROFILE_FUNCTION what a profile may do with it.

CREATE TABLE tblREGION (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    LCID INTEGER NOT NULL,
    Active BIT NOT NULL DEFAULT 1,
    Description TEXT,
    eDateFormat INTEGER NOT NULL DEFAULT 1,
    AmPm BIT NOT NULL DEFAULT 0,
    eStartOfWeek INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE tblPERSON (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Title TEXT,
    Firstname TEXT,
    Surname TEXT,
    NamePrefix TEXT,
    NameAffix TEXT,
    Birthname TEXT,
    Birthday DATETIME,
    Sex INTEGER,
    PersonalNo INTEGER,
    PersonalNoAlpha TEXT,
    PersonalFile TEXT,
    refRegion INTEGER NOT NULL, -- 0: none (a person handed over by other software has none)
    Deleted BIT NOT NULL DEFAULT 0,
    Hidden BIT NOT NULL DEFAULT 0,
    Image BLOB
);

CREATE TABLE tblEMPLOYEE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    RecordingBegin DATETIME NOT NULL,
    DateOfEntry DATETIME NOT NULL,
    DateOfTermination DATETIME,
    UseEmployeeLicense BIT NOT NULL DEFAULT 0,
    UseEAULicense BIT NOT NULL DEFAULT 0,
    UseWageLicence BIT NOT NULL DEFAULT 0,
    UseESCalendarLicense BIT NOT NULL DEFAULT 0,
    UseESARLicense BIT NOT NULL DEFAULT 0
);

CREATE TABLE tblUSERPROFILE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    Description TEXT
);

CREATE TABLE tblFUNCTION (
    No INTEGER PRIMARY KEY,
    LicenceType INTEGER NOT NULL DEFAULT 0,
    UseType INTEGER NOT NULL DEFAULT 0,
    ClassType INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE ltblUSERPROFILE_FUNCTION (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refUserProfile INTEGER NOT NULL REFERENCES tblUSERPROFILE (Id) ON DELETE CASCADE,
    refFunction INTEGER NOT NULL REFERENCES tblFUNCTION (No) ON DELETE CASCADE,
    CanSelect BIT,
    CanInsert BIT,
    CanUpdate BIT,
    CanDelete BIT,
    OnlySelfEntries BIT NOT NULL DEFAULT 0,
    OnlyInferiorEntries BIT NOT NULL DEFAULT 0
);

CREATE TABLE tblUSER (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    UserName TEXT NOT NULL COLLATE NOCASE UNIQUE,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    DomainUserName TEXT,
    EntraUserName TEXT,
    PasswordHash TEXT,
    PasswordReseted BIT NOT NULL DEFAULT 0,
    Locked BIT NOT NULL DEFAULT 0,
    FailedLogins INTEGER NOT NULL DEFAULT 0,
    ValidFrom DATETIME,
    ValidTo DATETIME,
    refUserProfile INTEGER REFERENCES tblUSERPROFILE (Id),
    refUserProfileElevated INTEGER REFERENCES tblUSERPROFILE (Id)
);

CREATE TABLE tblUSER_HISTORY (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refUser INTEGER NOT NULL REFERENCES tblUSER (Id) ON DELETE CASCADE,
    UserName TEXT NOT NULL,
    ValidFrom DATETIME,
    ValidTo DATETIME
);

CREATE TABLE tblUSER_TOTP (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refUser INTEGER NOT NULL REFERENCES tblUSER (Id) ON DELETE CASCADE,
    Secret TEXT,
    Created DATETIME,
    SecretTemp TEXT,
    CreatedTemp DATETIME,
    Required BIT NOT NULL DEFAULT 0,
    LastToken TEXT,
    LastLogin DATETIME,
    FailCounter INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE tblGROUP (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    Description TEXT,
    Department BIT NOT NULL DEFAULT 0,
    Level INTEGER NOT NULL DEFAULT 0,
    Active BIT NOT NULL DEFAULT 1,
    Deleted BIT NOT NULL DEFAULT 0,
    Generated BIT NOT NULL DEFAULT 0
);

CREATE TABLE ltblPERSON_GROUPS (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refGroup INTEGER NOT NULL REFERENCES tblGROUP (Id) ON DELETE CASCADE,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    Leader BIT NOT NULL DEFAULT 0,
    IsDefault BIT NOT NULL DEFAULT 0,
    ValidFrom DATETIME NOT NULL,
    ValidTo DATETIME
);

CREATE TABLE tblEMAIL (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    refGroup INTEGER REFERENCES tblGROUP (Id) ON DELETE CASCADE,
    Name TEXT,
    Email TEXT,
    eMailAddressType INTEGER,
    "Default" BIT NOT NULL DEFAULT 0
);

CREATE TABLE tblCALENDAR_ADDRESS (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    refGroup INTEGER REFERENCES tblGROUP (Id) ON DELETE CASCADE,
    CalendarAddress TEXT,
    eCalendarAddressType INTEGER
);

CREATE TABLE tblACCESS_KEY (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    AccessKey TEXT,
    Name TEXT,
    eType INTEGER NOT NULL DEFAULT 1,
    State INTEGER NOT NULL DEFAULT 0,
    Deleted BIT NOT NULL DEFAULT 0,
    ValidFrom DATETIME NOT NULL,
    ValidTo DATETIME
);

CREATE TABLE tblAC_PERSON (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    ValidFrom DATETIME NOT NULL,
    ValidTo DATETIME,
    Level INTEGER NOT NULL DEFAULT 1,
    UseACLicense BIT NOT NULL DEFAULT 0
);

CREATE TABLE ltblAC_PROFILE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refGroup INTEGER REFERENCES tblGROUP (Id) ON DELETE CASCADE
);

CREATE TABLE tblWORKING_PROFILE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    Active BIT NOT NULL DEFAULT 1,
    eTargetType INTEGER NOT NULL DEFAULT 1,
    BeginAddHours INTEGER NOT NULL DEFAULT 0,
    Token TEXT,
    Description TEXT,
    RGB INTEGER,
    Rounding INTEGER,
    CrossOver BIT NOT NULL DEFAULT 0,
    AllowedCorrApp BIT NOT NULL DEFAULT 0,
    DisableStopTime BIT NOT NULL DEFAULT 0,
    ExcludeMin TEXT NOT NULL DEFAULT '00:15:00',
    ExcludeMax TEXT,
    FirstDayOfWeek INTEGER NOT NULL DEFAULT 2,
    SortNumber INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE tblWORKING_PROFILE_RECOGNITION (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    UseFirstCO BIT NOT NULL DEFAULT 1
);

CREATE TABLE tblHOLIDAY_PROFILE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    Deleted BIT NOT NULL DEFAULT 0,
    Description TEXT
);

-- An absence: whether it counts as working time, may be booked by the person alone, asked for,
-- given as the reason of a come or go, booked by hand; WeightingType 1 weighs it in hours.
CREATE TABLE tblABSENCE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    eType INTEGER NOT NULL DEFAULT 0,
    OrderNo INTEGER NOT NULL DEFAULT 0,
    IsWorkingTime BIT NOT NULL DEFAULT 0,
    AllowedSelf BIT NOT NULL DEFAULT 1,
    AllowedAbsApp BIT NOT NULL DEFAULT 1,
    AllowedAbsBooking BIT NOT NULL DEFAULT 1,
    AllowedAbsManual BIT NOT NULL DEFAULT 1,
    WeightingType INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE tblCALCULATION (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    eType INTEGER NOT NULL DEFAULT 0,
    Active BIT NOT NULL DEFAULT 1,
    Deleted BIT NOT NULL DEFAULT 0,
    Hidden BIT NOT NULL DEFAULT 0,
    SystemAccount BIT NOT NULL DEFAULT 0,
    OrderNo INTEGER NOT NULL DEFAULT 0,
    LastChange DATETIME,
    ePeriodType INTEGER NOT NULL DEFAULT 1,
    eTargetType INTEGER NOT NULL DEFAULT 1,
    DefaultMonthOverview BIT NOT NULL DEFAULT 0,
    LimitMin INTEGER,
    LimitMax INTEGER,
    DynamicLimitMax BIT NOT NULL DEFAULT 0,
    Threshold INTEGER,
    SubtractIfLess BIT NOT NULL DEFAULT 0,
    SubtractIfEqual BIT NOT NULL DEFAULT 0,
    SubtractIfMore BIT NOT NULL DEFAULT 0,
    UseScript BIT NOT NULL DEFAULT 0,
    Script TEXT
);

CREATE TABLE ltblCALC_EXT_ABSENCE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refCalculation INTEGER NOT NULL REFERENCES tblCALCULATION (Id) ON DELETE CASCADE,
    refAbsence INTEGER NOT NULL REFERENCES tblABSENCE (Id) ON DELETE CASCADE,
    refCode TEXT,
    eOutputFormat INTEGER NOT NULL DEFAULT 1,
    TargetValue REAL NOT NULL DEFAULT 0
);

CREATE TABLE tblTREC_PROFILE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    refGroup INTEGER REFERENCES tblGROUP (Id) ON DELETE CASCADE,
    ValidFrom DATETIME NOT NULL,
    ValidTo DATETIME
);

CREATE TABLE tblSCHEDULE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refTRecProfile INTEGER NOT NULL REFERENCES tblTREC_PROFILE (Id) ON DELETE CASCADE,
    eScheduleTask INTEGER NOT NULL,
    ValidFrom DATETIME NOT NULL,
    Created DATETIME NOT NULL,
    ValidTo DATETIME
);

CREATE TABLE ltblSCHEDULE_LEAVE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refSchedule INTEGER NOT NULL REFERENCES tblSCHEDULE (Id) ON DELETE CASCADE,
    Leave REAL NOT NULL,
    eType INTEGER NOT NULL,
    eFirstAt INTEGER NOT NULL
);

CREATE TABLE ltblSCHEDULE_DECIMAL (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refSchedule INTEGER NOT NULL REFERENCES tblSCHEDULE (Id) ON DELETE CASCADE,
    Value NUMERIC NOT NULL
);

CREATE TABLE ltblSCHEDULE_INT (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refSchedule INTEGER NOT NULL REFERENCES tblSCHEDULE (Id) ON DELETE CASCADE,
    Value INTEGER NOT NULL
);

CREATE TABLE tblSCHEDULE_MULTIPLE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refSchedule INTEGER NOT NULL REFERENCES tblSCHEDULE (Id) ON DELETE CASCADE
);

CREATE TABLE ltblSCHEDULE_CALCULATION (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refScheduleMultiple INTEGER NOT NULL REFERENCES tblSCHEDULE_MULTIPLE (Id) ON DELETE CASCADE,
    refCalculation INTEGER NOT NULL REFERENCES tblCALCULATION (Id) ON DELETE CASCADE,
    Show BIT NOT NULL DEFAULT 1
);

CREATE TABLE ltblTREC_PROFILE_WP_RECOGNITION (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refTRecProfile INTEGER NOT NULL REFERENCES tblTREC_PROFILE (Id) ON DELETE CASCADE,
    refWorkingProfileRecognition INTEGER NOT NULL REFERENCES tblWORKING_PROFILE_RECOGNITION (Id) ON DELETE CASCADE,
    ValidFrom DATETIME NOT NULL,
    ValidTo DATETIME
);

CREATE TABLE tblSUPERVISOR (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refTRecProfile INTEGER REFERENCES tblTREC_PROFILE (Id) ON DELETE CASCADE,
    refApplGroup INTEGER REFERENCES tblGROUP (Id) ON DELETE CASCADE,
    refGroup INTEGER REFERENCES tblGROUP (Id) ON DELETE CASCADE,
    refPerson INTEGER REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    eType INTEGER NOT NULL,
    ValidationQueueNo INTEGER NOT NULL,
    GlobalValidation BIT NOT NULL DEFAULT 0
);

CREATE TABLE tblMESSAGEPROFILE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    SystemDefaultProfile INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE ltblPERSON_MESSAGEPROFILE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    refGroup INTEGER REFERENCES tblGROUP (Id) ON DELETE CASCADE,
    refMessageProfile INTEGER NOT NULL REFERENCES tblMESSAGEPROFILE (Id) ON DELETE CASCADE,
    Category INTEGER NOT NULL
);

CREATE TABLE ltblGROUP_MESSAGEPROFILE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refGroup INTEGER NOT NULL REFERENCES tblGROUP (Id) ON DELETE CASCADE,
    refMessageProfile INTEGER NOT NULL REFERENCES tblMESSAGEPROFILE (Id) ON DELETE CASCADE,
    Category INTEGER NOT NULL
);

CREATE TABLE ltblPERSON_APPLICATIONGROUPS (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    refGroup INTEGER NOT NULL REFERENCES tblGROUP (Id) ON DELETE CASCADE
);

CREATE TABLE tblCALC_ACCOUNT (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    refCalculation INTEGER NOT NULL REFERENCES tblCALCULATION (Id) ON DELETE CASCADE,
    CalculateDate DATETIME
);

CREATE TABLE tblCALC_ACC_BALANCE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refCalcAccount INTEGER NOT NULL REFERENCES tblCALC_ACCOUNT (Id) ON DELETE CASCADE,
    BalanceDate DATETIME NOT NULL,
    Value REAL NOT NULL,
    Reason TEXT,
    AddToTotal BIT NOT NULL DEFAULT 1,
    ManualChange BIT NOT NULL DEFAULT 0,
    Created DATETIME,
    refCreator INTEGER REFERENCES tblPERSON (Id) ON DELETE SET NULL
);

-- The balance of a person's day (times in seconds): target, time present less breaks, breaks,
-- absence credit, the day's balance and the balance carried on to it.
CREATE TABLE tblDAILY_BALANCE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    BalanceDate DATETIME NOT NULL,
    refWorkingProfile INTEGER REFERENCES tblWORKING_PROFILE (Id) ON DELETE SET NULL,
    TargetTime INTEGER NOT NULL DEFAULT 0,
    ActualTime INTEGER NOT NULL DEFAULT 0,
    BreakTime INTEGER NOT NULL DEFAULT 0,
    AbsenceTime INTEGER NOT NULL DEFAULT 0,
    Balance INTEGER NOT NULL DEFAULT 0,
    TotalBalance INTEGER NOT NULL DEFAULT 0,
    Calculated DATETIME NOT NULL
);

-- eType: 1 come, 2 go, 3 project, 5 absence, 6 absence application, 7 go and 9 come with a reason,
-- 10 to 12 the day's rules, 13 and 14 come and go the system added, 16 come, 32 holiday ban;
-- eSubSystem: 1 the program, 2 absence application, 3 browser, 6 app, 7 terminal, 11 app offline.
CREATE TABLE tblBOOKING (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    BookingTime DATETIME NOT NULL,
    eType INTEGER NOT NULL DEFAULT 0,
    eSubSystem INTEGER NOT NULL DEFAULT 3
);

CREATE TABLE tblFREE_FIELD (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    eType INTEGER NOT NULL,
    eDataType INTEGER NOT NULL DEFAULT 1,
    Lookup TEXT,
    Active BIT NOT NULL DEFAULT 1,
    System BIT NOT NULL DEFAULT 0,
    OrderNo INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE tblFREEFIELD_PERSON (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refFreeField INTEGER NOT NULL REFERENCES tblFREE_FIELD (Id) ON DELETE CASCADE,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    Value TEXT
);

CREATE TABLE tblFREEFIELD_GROUP (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refFreeField INTEGER NOT NULL REFERENCES tblFREE_FIELD (Id) ON DELETE CASCADE,
    refGroup INTEGER NOT NULL REFERENCES tblGROUP (Id) ON DELETE CASCADE,
    Value TEXT
);

CREATE TABLE tblFREEFIELD_ABSENCE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refFreeField INTEGER NOT NULL REFERENCES tblFREE_FIELD (Id) ON DELETE CASCADE,
    refAbsence INTEGER NOT NULL REFERENCES tblABSENCE (Id) ON DELETE CASCADE,
    Value TEXT
);

CREATE TABLE tblFREEFIELD_PROJECT (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refFreeField INTEGER NOT NULL REFERENCES tblFREE_FIELD (Id) ON DELETE CASCADE,
    refProject INTEGER NOT NULL REFERENCES tblPROJECT (Id) ON DELETE CASCADE,
    Value TEXT
);

CREATE TABLE tblFREEFIELD_WORKOPERATION (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refFreeField INTEGER NOT NULL REFERENCES tblFREE_FIELD (Id) ON DELETE CASCADE,
    refWorkOperation INTEGER NOT NULL REFERENCES tblWORK_OPERATIONS (Id) ON DELETE CASCADE,
    Value TEXT
);

CREATE TABLE tblFREEFIELD_CALCULATION (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refFreeField INTEGER NOT NULL REFERENCES tblFREE_FIELD (Id) ON DELETE CASCADE,
    refCalculation INTEGER NOT NULL REFERENCES tblCALCULATION (Id) ON DELETE CASCADE,
    Value TEXT
);

CREATE TABLE tblFREEFIELD_SURCHARGE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refFreeField INTEGER NOT NULL REFERENCES tblFREE_FIELD (Id) ON DELETE CASCADE,
    refSurcharge INTEGER NOT NULL REFERENCES tblSURCHARGE (Id) ON DELETE CASCADE,
    Value TEXT
);

CREATE TABLE tblFREEFIELD_WORKING_PROFILE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refFreeField INTEGER NOT NULL REFERENCES tblFREE_FIELD (Id) ON DELETE CASCADE,
    refWorkingProfile INTEGER NOT NULL REFERENCES tblWORKING_PROFILE (Id) ON DELETE CASCADE,
    Value TEXT
);

CREATE TABLE tblFILEATTACHMENT (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Filename TEXT,
    Description TEXT,
    eDocumentType INTEGER NOT NULL DEFAULT 0,
    eMimeType INTEGER NOT NULL DEFAULT 0,
    CreateDate DATETIME NOT NULL,
    UploadingUser TEXT,
    FileSize INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE tblNOTIFICATION_EVENT (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    eType INTEGER NOT NULL UNIQUE,
    Name TEXT,
    Enabled BIT NOT NULL DEFAULT 1
);

CREATE TABLE tblNOTIFICATION (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refEvent INTEGER NOT NULL REFERENCES tblNOTIFICATION_EVENT (Id) ON DELETE CASCADE,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    BalanceDate DATETIME NOT NULL,
    EventTime DATETIME NOT NULL,
    Message TEXT,
    Info TEXT,
    Confirmed BIT NOT NULL DEFAULT 0,
    Notified BIT NOT NULL DEFAULT 0
);

CREATE TABLE ltblGROUP_GROUP (
    refGroup INTEGER NOT NULL REFERENCES tblGROUP (Id) ON DELETE CASCADE,
    refParentGroup INTEGER NOT NULL REFERENCES tblGROUP (Id) ON DELETE CASCADE,
    PRIMARY KEY (refGroup, refParentGroup)
);

CREATE TABLE ltblSCHEDULE_WORKING_PROFILE (
    refSchedule INTEGER NOT NULL REFERENCES tblSCHEDULE (Id) ON DELETE CASCADE,
    refWorkingProfile INTEGER NOT NULL REFERENCES tblWORKING_PROFILE (Id) ON DELETE CASCADE,
    PRIMARY KEY (refSchedule, refWorkingProfile)
);

CREATE TABLE ltblSCHEDULE_HOLIDAY_PROFILE (
    refSchedule INTEGER NOT NULL REFERENCES tblSCHEDULE (Id) ON DELETE CASCADE,
    refHolidayProfile INTEGER NOT NULL REFERENCES tblHOLIDAY_PROFILE (Id) ON DELETE CASCADE,
    PRIMARY KEY (refSchedule, refHolidayProfile)
);

CREATE TABLE ltblPERSON_FILEATTACHMENT (
    refFileAttachment INTEGER NOT NULL REFERENCES tblFILEATTACHMENT (Id) ON DELETE CASCADE,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    PRIMARY KEY (refFileAttachment, refPerson)
);

CREATE TABLE tblSETTINGS (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Key TEXT NOT NULL UNIQUE,
    StringValue TEXT,
    IntValue INTEGER,
    BooleanValue BIT,
    TimestampValue DATETIME,
    DateValue DATETIME,
    FloatValue REAL
);

CREATE TABLE tblUSERSETTINGS (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    Key TEXT NOT NULL,
    StringValue TEXT,
    IntValue INTEGER,
    BooleanValue BIT,
    TimestampValue DATETIME
);

CREATE TABLE tblDEPUTY (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    refPersonDeputy INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    "From" DATETIME NOT NULL,
    "To" DATETIME NOT NULL,
    OnlyAbsentDays BIT NOT NULL DEFAULT 0
);

-- eAction: 1 insert, 2 update, 3 delete; User: the user name the change was made under.
CREATE TABLE tblEVENTLOG (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TableName TEXT NOT NULL,
    TablePk INTEGER NOT NULL,
    ColumnName TEXT,
    eAction INTEGER NOT NULL DEFAULT 2,
    ActionTime DATETIME NOT NULL,
    User TEXT,
    Value TEXT
);

CREATE TABLE tblABSAPP (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    "Begin" DATETIME NOT NULL,
    "End" DATETIME NOT NULL,
    Finished BIT NOT NULL DEFAULT 0,
    Approved BIT NOT NULL DEFAULT 0
);

CREATE TABLE tblCORRAPP (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    BalanceDate DATETIME NOT NULL,
    Finished BIT NOT NULL DEFAULT 0
);

CREATE TABLE tblLICENSE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    NameType TEXT NOT NULL,
    Key TEXT,
    Count INTEGER NOT NULL DEFAULT 0,
    ActivationDate DATETIME NOT NULL,
    LicenseExpirationDate DATETIME NOT NULL,
    LicenceSignature TEXT
);

CREATE TABLE tblLICENSETOKEN (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refLicense INTEGER NOT NULL REFERENCES tblLICENSE (Id) ON DELETE CASCADE,
    Token UNIQUEIDENTIFIER NOT NULL,
    TokenExpiration DATETIME NOT NULL,
    TokenSignature TEXT
);

-- Written only when the licence server confirms a licence; a licence without it is no licence of
-- the installation (viewAllLicences, viewValidLicenses).
CREATE TABLE tblLICENSE_CONFIRMATION (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refLicense INTEGER NOT NULL REFERENCES tblLICENSE (Id) ON DELETE CASCADE,
    Confirmed DATETIME NOT NULL
);

CREATE TABLE tblREGISTRATIONDATA (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CompanyName TEXT,
    Firstname TEXT,
    Surname TEXT,
    Street TEXT,
    PostCode TEXT,
    City TEXT,
    Country TEXT,
    Email TEXT,
    Informing BIT NOT NULL DEFAULT 0
);

CREATE TABLE tblPARTNER (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refRegistrationData INTEGER REFERENCES tblREGISTRATIONDATA (Id) ON DELETE SET NULL,
    PartnerToken TEXT,
    UserName TEXT,
    Password TEXT,
    License TEXT
);

CREATE TABLE tblFREEFIELD_INSTALLATION (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refFreeField INTEGER NOT NULL REFERENCES tblFREE_FIELD (Id) ON DELETE CASCADE,
    Value TEXT
);

CREATE TABLE tblAUTO_RESPONDER (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    UseOffset BIT NOT NULL DEFAULT 0,
    Offset TEXT,
    UseTemplate BIT NOT NULL DEFAULT 1,
    UseInternal BIT NOT NULL DEFAULT 0,
    SubjectInternal TEXT,
    BodyInternal TEXT,
    SubjectExternal TEXT,
    BodyExternal TEXT
);

CREATE TABLE tblREPORT_XTRA_STORAGE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    ReportTemplate TEXT,
    DefaultReport BIT NOT NULL DEFAULT 0,
    Encrypted BIT NOT NULL DEFAULT 0,
    SystemReport BIT NOT NULL DEFAULT 0
);

-- Working profiles: their days (WeekDayMask bit 0 Sunday to bit 6 Saturday), the ranges of a day
-- (eType 1 evaluated, 2 permitted, 3 core, 4 second core time) and its break rules. Times of day
-- and durations are text ([-][d.]hh:mm:ss).
CREATE TABLE tblWORKING_DAY (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refWorkingProfile INTEGER NOT NULL REFERENCES tblWORKING_PROFILE (Id) ON DELETE CASCADE,
    WeekDayMask INTEGER NOT NULL,
    TargetTime TEXT NOT NULL DEFAULT '00:00:00',
    IsDayOff BIT NOT NULL DEFAULT 0,
    Sequently BIT NOT NULL DEFAULT 0
);

CREATE TABLE tblRANGETIME (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refWorkingDay INTEGER NOT NULL REFERENCES tblWORKING_DAY (Id) ON DELETE CASCADE,
    eType INTEGER NOT NULL,
    "From" TEXT NOT NULL,
    "To" TEXT NOT NULL
);

CREATE TABLE tblBREAKTIME (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    Description TEXT,
    eType INTEGER NOT NULL,
    FirstValue TEXT NOT NULL,
    SecondValue TEXT,
    Duration TEXT NOT NULL,
    WithBreathingTime BIT NOT NULL DEFAULT 0,
    CreateAtBegin BIT NOT NULL DEFAULT 0,
    Active BIT NOT NULL DEFAULT 1,
    CompletePresent BIT NOT NULL DEFAULT 0
);

CREATE TABLE ltblWORKING_DAY_BREAKTIME (
    refWorkingDay INTEGER NOT NULL REFERENCES tblWORKING_DAY (Id) ON DELETE CASCADE,
    refBreaktime INTEGER NOT NULL REFERENCES tblBREAKTIME (Id) ON DELETE CASCADE,
    PRIMARY KEY (refWorkingDay, refBreaktime)
);

CREATE TABLE tblSHIFTWORK_PROFILE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    Token TEXT,
    eTargetType INTEGER NOT NULL DEFAULT 1
);

-- A week of a shift work profile: the working profile of each day (none: NULL).
CREATE TABLE tblSHIFTWORK_WEEK (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refShiftworkProfile INTEGER NOT NULL REFERENCES tblSHIFTWORK_PROFILE (Id) ON DELETE CASCADE,
    WeekNo INTEGER NOT NULL,
    Sunday INTEGER REFERENCES tblWORKING_PROFILE (Id),
    Monday INTEGER REFERENCES tblWORKING_PROFILE (Id),
    Tuesday INTEGER REFERENCES tblWORKING_PROFILE (Id),
    Wednesday INTEGER REFERENCES tblWORKING_PROFILE (Id),
    Thursday INTEGER REFERENCES tblWORKING_PROFILE (Id),
    Friday INTEGER REFERENCES tblWORKING_PROFILE (Id),
    Saturday INTEGER REFERENCES tblWORKING_PROFILE (Id)
);

-- A range of a recognition profile: from a time of the day on, the working profile recognised
-- (none: the standard profile).
CREATE TABLE tblWP_RECOGNITION_RANGETIME (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refWorkingProfileRecognition INTEGER NOT NULL REFERENCES tblWORKING_PROFILE_RECOGNITION (Id) ON DELETE CASCADE,
    "From" TEXT NOT NULL,
    refWorkingProfile INTEGER REFERENCES tblWORKING_PROFILE (Id)
);

-- Holidays of a holiday profile: eType 3 half a day, 5 a working day.
CREATE TABLE tblHOLIDAY (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refHolidayProfile INTEGER NOT NULL REFERENCES tblHOLIDAY_PROFILE (Id) ON DELETE CASCADE,
    Name TEXT,
    Fix BIT NOT NULL DEFAULT 1,
    Confirmed BIT NOT NULL DEFAULT 1,
    CalendarDate DATETIME NOT NULL,
    Percent INTEGER NOT NULL DEFAULT 100,
    eDenominationType INTEGER NOT NULL DEFAULT 0,
    eType INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE tblSURCHARGE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    eType INTEGER NOT NULL,
    eCalculationType INTEGER NOT NULL DEFAULT 1,
    Day DATETIME,
    WeekDayMask INTEGER,
    "From" TEXT,
    "To" TEXT,
    UsePresenceTime BIT NOT NULL DEFAULT 0,
    Percent INTEGER NOT NULL DEFAULT 0,
    Fixtime TEXT NOT NULL DEFAULT '00:00:00',
    Threshold TEXT,
    "InTo" BIT,
    OutFrom BIT,
    InOutThreshold TEXT,
    PrefixSuffixTime TEXT,
    Prio INTEGER NOT NULL DEFAULT 1
);

-- A surcharge the calculation granted, and the holiday it was granted for.
CREATE TABLE ltblDAILY_SURCHARGES (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refSurcharge INTEGER NOT NULL REFERENCES tblSURCHARGE (Id),
    refHoliday INTEGER REFERENCES tblHOLIDAY (Id)
);

CREATE TABLE tblCLASS (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL
);

CREATE TABLE ltblCALC_CLASS (
    refCalculation INTEGER NOT NULL REFERENCES tblCALCULATION (Id) ON DELETE CASCADE,
    refClass INTEGER NOT NULL REFERENCES tblCLASS (Id),
    PRIMARY KEY (refCalculation, refClass)
);

CREATE TABLE ltblCALC_EXT_SURCHARGE (
    refCalculation INTEGER NOT NULL REFERENCES tblCALCULATION (Id) ON DELETE CASCADE,
    refSurcharge INTEGER NOT NULL REFERENCES tblSURCHARGE (Id),
    PRIMARY KEY (refCalculation, refSurcharge)
);

CREATE TABLE tblCALCULATION_OUT (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refCalculation INTEGER NOT NULL REFERENCES tblCALCULATION (Id) ON DELETE CASCADE,
    refOutputCalculation INTEGER NOT NULL REFERENCES tblCALCULATION (Id),
    ePeriodValueType INTEGER NOT NULL DEFAULT 1,
    BalanceDateAdd INTEGER NOT NULL DEFAULT 0,
    BalanceAddToTotal BIT NOT NULL DEFAULT 1,
    NegativValue BIT NOT NULL DEFAULT 0
);

CREATE TABLE ltblCALC_EXT_CALCULATION (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refCalculation INTEGER NOT NULL REFERENCES tblCALCULATION (Id) ON DELETE CASCADE,
    refInputCalculation INTEGER NOT NULL REFERENCES tblCALCULATION (Id),
    ePeriodValueType INTEGER NOT NULL DEFAULT 1,
    Percent BIT NOT NULL DEFAULT 1,
    Factor REAL NOT NULL DEFAULT 100
);

CREATE TABLE tblCALC_ACC_PERIOD (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refCalcAccount INTEGER NOT NULL REFERENCES tblCALC_ACCOUNT (Id) ON DELETE CASCADE,
    PeriodBegin DATETIME NOT NULL,
    Value REAL NOT NULL DEFAULT 0
);

-- eAction: 1 linked, 3 unlinked; Value1 and Value2 the keys of the two linked rows.
CREATE TABLE tblEVENTLOG_LINKTABLES (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TableName TEXT NOT NULL,
    Value1 TEXT,
    Value2 TEXT,
    eAction INTEGER NOT NULL,
    ActionTime DATETIME NOT NULL,
    User TEXT
);

-- Projects and work operations; a booking keeps those it was made on, so they cannot be deleted
-- while bookings name them.
CREATE TABLE tblPROJECT (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Number INTEGER,
    Token TEXT,
    Name TEXT NOT NULL,
    Description TEXT,
    Enddate DATETIME,
    Active BIT NOT NULL DEFAULT 1,
    WorkingTimeDependent BIT NOT NULL DEFAULT 1,
    "Create" DATETIME NOT NULL
);

CREATE TABLE tblWORK_OPERATIONS (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Number INTEGER NOT NULL,
    Name TEXT,
    Description TEXT,
    Active BIT NOT NULL DEFAULT 1
);

CREATE TABLE tblPROJECT_BOOKING (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refBooking INTEGER NOT NULL REFERENCES tblBOOKING (Id) ON DELETE CASCADE,
    refProject INTEGER NOT NULL REFERENCES tblPROJECT (Id),
    refWorkOperations INTEGER REFERENCES tblWORK_OPERATIONS (Id),
    "Begin" BIT NOT NULL DEFAULT 1
);

CREATE TABLE ltblCALC_EXT_PROJECT (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refCalculation INTEGER NOT NULL REFERENCES tblCALCULATION (Id) ON DELETE CASCADE,
    refProject INTEGER NOT NULL REFERENCES tblPROJECT (Id),
    refWorkOperation INTEGER REFERENCES tblWORK_OPERATIONS (Id) ON DELETE SET NULL,
    TargetValue REAL NOT NULL DEFAULT 0
);

CREATE TABLE ltblPROJECT_WORKOPERATION (
    refProject INTEGER NOT NULL REFERENCES tblPROJECT (Id) ON DELETE CASCADE,
    refWorkOperation INTEGER NOT NULL REFERENCES tblWORK_OPERATIONS (Id) ON DELETE CASCADE,
    PRIMARY KEY (refProject, refWorkOperation)
);

-- The departments and groups a project or work operation is restricted to (none: everyone).
CREATE TABLE ltblPROJECT_GROUP (
    refProject INTEGER NOT NULL REFERENCES tblPROJECT (Id) ON DELETE CASCADE,
    refGroup INTEGER NOT NULL REFERENCES tblGROUP (Id) ON DELETE CASCADE,
    PRIMARY KEY (refProject, refGroup)
);

CREATE TABLE ltblWORKOPERATION_GROUP (
    refWorkOperation INTEGER NOT NULL REFERENCES tblWORK_OPERATIONS (Id) ON DELETE CASCADE,
    refGroup INTEGER NOT NULL REFERENCES tblGROUP (Id) ON DELETE CASCADE,
    PRIMARY KEY (refWorkOperation, refGroup)
);

-- The subsystems (3 browser, 6 app, 7 terminal) a project or work operation may be booked in.
CREATE TABLE lltblPROJECT_SUBSYSTEMS (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refProject INTEGER NOT NULL REFERENCES tblPROJECT (Id) ON DELETE CASCADE,
    eSubSystem INTEGER NOT NULL
);

CREATE TABLE lltblWORKOPERATION_SUBSYSTEMS (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refWorkoperation INTEGER NOT NULL REFERENCES tblWORK_OPERATIONS (Id) ON DELETE CASCADE,
    eSubSystem INTEGER NOT NULL
);

CREATE TABLE tblSCHEDULED_TASK (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Description TEXT,
    Active BIT NOT NULL DEFAULT 1,
    UserAlterAllowed BIT NOT NULL DEFAULT 1,
    StartTime DATETIME NOT NULL,
    IntervalMinutes INTEGER NOT NULL DEFAULT 1440,
    LastExecution DATETIME
);

CREATE TABLE tblSCHEDULED_MAIL (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refSCHEDULED_TASK INTEGER NOT NULL REFERENCES tblSCHEDULED_TASK (Id) ON DELETE CASCADE,
    Recipients TEXT,
    Subject TEXT,
    Body TEXT
);

CREATE TABLE tblSCHEDULED_REPORT (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refSCHEDULED_TASK INTEGER NOT NULL REFERENCES tblSCHEDULED_TASK (Id) ON DELETE CASCADE,
    refREPORT_XTRA_STORAGE INTEGER NOT NULL REFERENCES tblREPORT_XTRA_STORAGE (Id) ON DELETE CASCADE,
    Recipients TEXT,
    ExportFormat TEXT
);

CREATE TABLE tblSCHEDULED_SYS_TASK (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refSCHEDULED_TASK INTEGER NOT NULL REFERENCES tblSCHEDULED_TASK (Id) ON DELETE CASCADE,
    Task TEXT NOT NULL,
    Parameter TEXT
);

CREATE TABLE tblPERSON_RELATED_TASK (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refSCHEDULED_TASK INTEGER NOT NULL REFERENCES tblSCHEDULED_TASK (Id) ON DELETE CASCADE,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    Task TEXT
);

-- Who may run a report: a person or a group per row.
CREATE TABLE ltblREPORTPERMISSION (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refReport INTEGER NOT NULL REFERENCES tblREPORT_XTRA_STORAGE (Id) ON DELETE CASCADE,
    refPerson INTEGER REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    refGroup INTEGER REFERENCES tblGROUP (Id) ON DELETE CASCADE
);

-- Wage export: the clients of the wage accounting (a client cannot be deleted while a profile
-- delivers to it), the profiles with their persons and groups, and their rows, each exporting an
-- absence or a calculation account.
CREATE TABLE tblWAGEEXPORTCLIENT (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    ClientNumber TEXT,
    ConsultantNumber TEXT,
    ClientIDExport TEXT,
    ClientSecretExport TEXT,
    EMail TEXT
);

CREATE TABLE tblWAGEEXPORTPROFILE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Description TEXT,
    refWageExportClient INTEGER NOT NULL REFERENCES tblWAGEEXPORTCLIENT (Id),
    eExportFormat INTEGER NOT NULL DEFAULT 0,
    AlternativePersonalNo BIT NOT NULL DEFAULT 0
);

CREATE TABLE ltblWAGEEXPORT_PERSON_GROUP (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refWageExportProfile INTEGER NOT NULL REFERENCES tblWAGEEXPORTPROFILE (Id) ON DELETE CASCADE,
    refPerson INTEGER REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    refGroup INTEGER REFERENCES tblGROUP (Id) ON DELETE CASCADE
);

CREATE TABLE tblWAGEEXPORTPARAMETER (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refWageExportProfile INTEGER NOT NULL REFERENCES tblWAGEEXPORTPROFILE (Id) ON DELETE CASCADE,
    WageExportType INTEGER NOT NULL DEFAULT 0,
    WageExportTimeType INTEGER NOT NULL DEFAULT 0,
    Lohnartnummer INTEGER,
    Ausfallschluessel TEXT,
    Bearbeitungsschluessel INTEGER,
    Kostenstelle TEXT,
    InvertExportValues BIT NOT NULL DEFAULT 0,
    ExportLastMonth BIT NOT NULL DEFAULT 0,
    Description TEXT,
    OnlyForTestReport BIT NOT NULL DEFAULT 0,
    TestReportFieldID INTEGER,
    WageExportActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE ltblWAGEEXPORT_ABSENCE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refWageExportParameter INTEGER NOT NULL REFERENCES tblWAGEEXPORTPARAMETER (Id) ON DELETE CASCADE,
    refAbsence INTEGER NOT NULL REFERENCES tblABSENCE (Id) ON DELETE CASCADE
);

CREATE TABLE ltblWAGEEXPORT_CALCULATION (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refWageExportParameter INTEGER NOT NULL REFERENCES tblWAGEEXPORTPARAMETER (Id) ON DELETE CASCADE,
    refCalculation INTEGER NOT NULL REFERENCES tblCALCULATION (Id) ON DELETE CASCADE
);

-- What else is known of a booking: who made it, device, comment, position, picture.
CREATE TABLE tblBOOKING_EXT (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refBooking INTEGER NOT NULL REFERENCES tblBOOKING (Id) ON DELETE CASCADE,
    refExecutingPerson INTEGER REFERENCES tblPERSON (Id) ON DELETE SET NULL,
    TerminalName TEXT,
    Description TEXT,
    LocationX REAL,
    LocationY REAL,
    Accuracy REAL,
    Image BLOB
);

-- The span of a day whose bookings count, from the day's begin (none: begin or end of the day).
CREATE TABLE tblBOOKING_EVAL (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refBooking INTEGER NOT NULL REFERENCES tblBOOKING (Id) ON DELETE CASCADE,
    "From" TEXT,
    "To" TEXT
);

-- The absence a booking carries; eDurationState 1 whole day, 2 half day, 3 Duration percent,
-- 4 Duration seconds.
CREATE TABLE tblABSENCE_BOOKING (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refBooking INTEGER NOT NULL REFERENCES tblBOOKING (Id) ON DELETE CASCADE,
    refAbsence INTEGER NOT NULL REFERENCES tblABSENCE (Id),
    IsWorkingTime BIT NOT NULL DEFAULT 0,
    Duration INTEGER NOT NULL DEFAULT 0,
    eDurationState INTEGER NOT NULL DEFAULT 1,
    StartTime TEXT
);

CREATE TABLE tblABSAPP_BOOKING (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refAbsenceBooking INTEGER NOT NULL REFERENCES tblABSENCE_BOOKING (Id) ON DELETE CASCADE,
    refAbsApp INTEGER NOT NULL REFERENCES tblABSAPP (Id) ON DELETE CASCADE,
    refAbsAppDetail INTEGER,
    Temporary BIT NOT NULL DEFAULT 1
);

CREATE TABLE ltblCORRAPP_BOOKING (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refCorrApp INTEGER NOT NULL REFERENCES tblCORRAPP (Id) ON DELETE CASCADE,
    refBooking INTEGER NOT NULL REFERENCES tblBOOKING (Id) ON DELETE CASCADE
);

CREATE TABLE tblLOG (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Type TEXT,
    Level TEXT,
    CallSite TEXT,
    Message TEXT,
    InnerException TEXT,
    AdditionalInfo TEXT,
    StackTrace TEXT,
    LoggedOnDate DATETIME NOT NULL
);

CREATE VIEW viewSettingsKeyname AS SELECT
    1 AS Id,
    'LoginMode' AS KeyLoginMode,
    'WinAuthActive' AS KeyWinAuthActive,
    'WinAuthPort' AS KeyWinAuthPort,
    'EntraAuthPort' AS KeyEntraAuthPort,
    'RequireStrongPassword' AS KeyRequireStrongPassword,
    'DomainName' AS KeyDomainName,
    'TimeCardGOAppID' AS KeyTimeCardGOAppID,
    'DbVersion' AS KeyDbVersion,
    'MaxLoginFailures' AS KeyMaxLoginFailures,
    'EmployeeIdAlpha' AS KeyEmployeeIdAlpha,
    'ContactPersonId' AS KeyContactPersonId,
    'CloseDate' AS KeyCloseDate,
    'EntraAppId' AS KeyEntraAppId,
    'EntraAppSecret' AS KeyEntraAppSecret,
    'ExchangeSyncDomainNames' AS KeyExchangeSyncDomainNames,
    'FileAttachmentPath' AS KeyFileAttachmentPath,
    'DefaultHolidayProfile' AS KeyDefaultHolidayProfile,
    'MonthlyAverage' AS KeyMonthlyAverage,
    'PrjAutoend' AS KeyPrjAutoend,
    'eAURequired' AS eAURequired,
    'ELODomainName' AS ELODomainName,
    'LicenseMessageProfile' AS LicenseMessageProfile,
    'BookingImage' AS KeyBookingImage,
    'HalfHolidayAllowed' AS KeyHalfHolidayAllowed,
    'ReminderDays' AS KeyReminderDays,
    'HideBalanceOnDevice' AS HideBalanceOnDevice,
    'TransmitProjectsToLegacyDevices' AS TransmitProjectsToLegacyDevices,
    'LDAPPath' AS KeyLDAPPath,
    'MonthEndClosingAutomatic' AS KeyMonthEndClosingAutomatic,
    'PartnerSupportLink' AS KeyPartnerSupportLink,
    'DbSave' AS KeyDbSave,
    'SaveMonth' AS KeySaveMonth,
    'LDAPAuth' AS KeyLDAPAuth,
    'LDAPUser' AS KeyLDAPUser,
    'LDAPPassword' AS KeyLDAPPassword,
    'EntraTenantId' AS KeyEntraTenantId,
    'ExchangeSyncOffset' AS KeyExchangeSyncOffset,
    'ExchangeSyncUseInternal' AS KeyExchangeSyncUseInternal,
    'ExchangeSyncSubjectInternal' AS KeyExchangeSyncSubjectInternal,
    'ExchangeSyncBodyInternal' AS KeyExchangeSyncBodyInternal,
    'ExchangeSyncSignatureInternal' AS KeyExchangeSyncSignatureInternal,
    'ExchangeSyncSubjectExternal' AS KeyExchangeSyncSubjectExternal,
    'ExchangeSyncBodyExternal' AS KeyExchangeSyncBodyExternal,
    'ExchangeSyncSignatureExternal' AS KeyExchangeSyncSignatureExternal,
    'BalanceFuture' AS KeyBalanceFuture,
    'CalculationCurrentlyRunning' AS CalculationCurrentlyRunning,
    -- Issue 16: the illness settings.
    'eAUOverdue' AS eAUOverdue,
    'eAUMessageProfile' AS eAUMessageProfile,
    'eAUErrorMessageProfile' AS eAUErrorMessageProfile,
    'eAUInconsistent' AS eAUInconsistent,
    'eAUPort' AS eAUPort;

-- The licences of the installation: those the licence server confirmed, with the end of their
-- latest token.
CREATE VIEW viewAllLicences AS
    SELECT l.Id, l.NameType, l.Key, l.Count, l.LicenseExpirationDate, l.ActivationDate,
        (SELECT MAX(t.TokenExpiration) FROM tblLICENSETOKEN t WHERE t.refLicense = l.Id) AS TokenExpiration
    FROM tblLICENSE l WHERE EXISTS (SELECT 1 FROM tblLICENSE_CONFIRMATION c WHERE c.refLicense = l.Id);

-- The licences of the installation whose token is in force.
CREATE VIEW viewValidLicenses AS
    SELECT * FROM viewAllLicences WHERE datetime(TokenExpiration) >= datetime('now', 'localtime');

CREATE VIEW viewABSAPP_ALL_WITH_NOT_FINISHED AS
    SELECT Id, refPerson, "Begin", "End" FROM tblABSAPP WHERE Finished = 0;

CREATE VIEW viewEMPLOYEE AS
    SELECT e.Id, e.refPerson AS pID, p.Firstname, p.Surname, e.RecordingBegin, e.DateOfEntry, e.DateOfTermination, e.UseEmployeeLicense
    FROM tblEMPLOYEE e JOIN tblPERSON p ON p.Id = e.refPerson;

-- The supervisors of today: the person a level names, or the leaders of the department or group
-- it names.
CREATE VIEW viewCurrentSUPERVISORWithSubordinated AS
    SELECT ROW_NUMBER() OVER (ORDER BY x.SupervisorId, x.srefPerson) AS Id, x.srefPerson, tp.refPerson AS trrefPerson,
        x.refApplGroup, x.refTRecProfile AS refTrecProfile
    FROM (
        SELECT s.Id AS SupervisorId, s.refPerson AS srefPerson, s.refApplGroup, s.refTRecProfile
        FROM tblSUPERVISOR s WHERE s.eType = 3 AND s.refPerson IS NOT NULL
        UNION
        SELECT s.Id, pg.refPerson, s.refApplGroup, s.refTRecProfile
        FROM tblSUPERVISOR s JOIN ltblPERSON_GROUPS pg ON pg.refGroup = s.refGroup AND pg.Leader = 1
            AND date(pg.ValidFrom) <= date('now', 'localtime') AND (pg.ValidTo IS NULL OR date(pg.ValidTo) >= date('now', 'localtime'))
        WHERE s.eType IN (1, 2)
    ) x LEFT JOIN tblTREC_PROFILE tp ON tp.Id = x.refTRecProfile;

-- The calculation templates of each profile's calculation schedule (task 8) in force today.
CREATE VIEW viewSCHEDULE_CALCULATION AS
    SELECT c.Id, s.refTRecProfile, c.refCalculation
    FROM tblSCHEDULE s JOIN tblSCHEDULE_MULTIPLE m ON m.refSchedule = s.Id JOIN ltblSCHEDULE_CALCULATION c ON c.refScheduleMultiple = m.Id
    WHERE s.Id = (SELECT s2.Id FROM tblSCHEDULE s2 WHERE s2.refTRecProfile = s.refTRecProfile AND s2.eScheduleTask = 8
        AND date(s2.ValidFrom) <= date('now', 'localtime') ORDER BY s2.ValidFrom DESC, s2.Created DESC, s2.Id DESC LIMIT 1);

-- Every value a setting takes is recorded, so the version history can be read from it.
CREATE TRIGGER trgSETTINGS_INSERT AFTER INSERT ON tblSETTINGS
BEGIN
    INSERT INTO tblEVENTLOG (TableName, TablePk, eAction, ActionTime, Value)
    VALUES ('tblSETTINGS', NEW.Id, 1, datetime('now', 'localtime'), COALESCE(NEW.StringValue, CAST(NEW.IntValue AS TEXT)));
END;

CREATE TRIGGER trgSETTINGS_UPDATE AFTER UPDATE ON tblSETTINGS
BEGIN
    INSERT INTO tblEVENTLOG (TableName, TablePk, eAction, ActionTime, Value)
    VALUES ('tblSETTINGS', NEW.Id, 2, datetime('now', 'localtime'), COALESCE(NEW.StringValue, CAST(NEW.IntValue AS TEXT)));
END;

INSERT INTO tblREGION (Id, Name, LCID, Active) VALUES (1, 'Deutschland', 1031, 1);

INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion) VALUES (1, '', 'System', 1);
INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion) VALUES (2, '', 'Administrator', 1);

INSERT INTO tblUSERPROFILE (Id, Name, Description) VALUES (1, 'Administrator', 'Alle Rechte');
-- One function per member of Security.Function (1000 to its last number).
WITH RECURSIVE functions(No) AS (SELECT 1000 UNION ALL SELECT No + 1 FROM functions WHERE No < 1320)
INSERT INTO tblFUNCTION (No) SELECT No FROM functions;
INSERT INTO ltblUSERPROFILE_FUNCTION (refUserProfile, refFunction, CanSelect, CanInsert, CanUpdate, CanDelete)
    SELECT 1, No, 1, 1, 1, 1 FROM tblFUNCTION;

INSERT INTO tblUSER (UserName, refPerson, PasswordHash, PasswordReseted, refUserProfile)
VALUES ('admin', 2, '10000$+FDzKEmk/j2orft7GQOR6Q==$MVijlVi7CQ+le+mRDwnrj5C/B9OBgCgn5zQQVYCAXAk=', 1, 1);

INSERT INTO tblSETTINGS (Key, IntValue) VALUES ('LoginMode', 1);
INSERT INTO tblSETTINGS (Key, BooleanValue) VALUES ('WinAuthActive', 0);
INSERT INTO tblSETTINGS (Key, BooleanValue) VALUES ('RequireStrongPassword', 1);
INSERT INTO tblSETTINGS (Key, IntValue) VALUES ('MaxLoginFailures', 5);
INSERT INTO tblSETTINGS (Key, StringValue) VALUES ('DbVersion', '26.2.8');
INSERT INTO tblSETTINGS (Key, BooleanValue) VALUES ('EmployeeIdAlpha', 0);
INSERT INTO tblSETTINGS (Key, IntValue) VALUES ('ContactPersonId', NULL);
-- No month is closed yet.
INSERT INTO tblSETTINGS (Key, DateValue) VALUES ('CloseDate', '1999-12-31 00:00:00');
INSERT INTO tblSETTINGS (Key, StringValue) VALUES ('FileAttachmentPath', @DataFolder || '/Attachments');
-- Person and booking pictures (PersonnelPictures, Terminal/BookingImage).
INSERT INTO tblSETTINGS (Key, StringValue) VALUES ('BookingDoc', @DataFolder);
-- The days after today the balances are calculated for; the recalculation of all balances (running,
-- "done|total", since when; IntValue 1 asks it to stop).
INSERT INTO tblSETTINGS (Key, IntValue) VALUES ('BalanceFuture', 30);
INSERT INTO tblSETTINGS (Key, BooleanValue, IntValue) VALUES ('CalculationCurrentlyRunning', 0, 0);

INSERT INTO tblMESSAGEPROFILE (Name, SystemDefaultProfile) VALUES ('Antrag gestellt', 1);
INSERT INTO tblMESSAGEPROFILE (Name, SystemDefaultProfile) VALUES ('Antrag genehmigt', 2);
INSERT INTO tblMESSAGEPROFILE (Name, SystemDefaultProfile) VALUES ('Antrag abgelehnt', 3);
INSERT INTO tblMESSAGEPROFILE (Name, SystemDefaultProfile) VALUES ('Antrag beim nächsten Vorgesetzten', 4);
INSERT INTO tblMESSAGEPROFILE (Name, SystemDefaultProfile) VALUES ('Inkonsistente Tage', 5);

INSERT INTO tblNOTIFICATION_EVENT (eType, Name, Enabled) VALUES (21, 'Manueller Saldenübertrag', 1);
INSERT INTO tblNOTIFICATION_EVENT (eType, Name, Enabled) VALUES (18, 'Zeitbuchung', 1), (19, 'Projektbuchung', 1), (20, 'Abwesenheit', 1);

INSERT INTO tblWORKING_PROFILE (Id, Name, Active, eTargetType) VALUES (1, 'Standard', 1, 1);
INSERT INTO tblHOLIDAY_PROFILE (Id, Name) VALUES (1, 'Standard');
INSERT INTO tblABSENCE (Id, Name, eType, IsWorkingTime, AllowedAbsBooking) VALUES (1, 'Urlaub', 10, 1, 0);
INSERT INTO tblCALCULATION (Id, Name, eType, OrderNo, ePeriodType, eTargetType) VALUES (1, 'Gleitzeitkonto', 1, 1, 3, 2);
INSERT INTO tblCALCULATION (Id, Name, eType, OrderNo, ePeriodType, eTargetType) VALUES (2, 'Urlaubskonto', 2, 2, 6, 1);
INSERT INTO ltblCALC_EXT_ABSENCE (refCalculation, refAbsence, refCode, eOutputFormat) VALUES (2, 1, 'U', 2);

-- Issue 16: illnesses. An illness of a person is booked as its absence day by day (the sick days,
-- tblABSENCE_BOOKING.refIllness, each with the state of its certificate, eAUState); its reports
-- (a first report, changes of the period, a cancellation without dates) and the states of its
-- certificates (eState, see AuState), with the images of paper certificates.
CREATE TABLE tblILLNESS (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id) ON DELETE CASCADE,
    refAbsence INTEGER NOT NULL REFERENCES tblABSENCE (Id),
    "From" DATETIME,
    "To" DATETIME,
    eAUAllowed BIT,
    eAUAvailable BIT NOT NULL DEFAULT 0,
    Cancellation BIT NOT NULL DEFAULT 0
);

CREATE TABLE ltblILLNESS_MESSAGE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refIllness INTEGER NOT NULL REFERENCES tblILLNESS (Id) ON DELETE CASCADE,
    refPerson INTEGER REFERENCES tblPERSON (Id) ON DELETE SET NULL,
    Created DATETIME NOT NULL,
    "From" DATETIME,
    "To" DATETIME,
    Description TEXT
);

CREATE TABLE ltblILLNESS_STATE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refIllness INTEGER NOT NULL REFERENCES tblILLNESS (Id) ON DELETE CASCADE,
    refPerson INTEGER REFERENCES tblPERSON (Id) ON DELETE SET NULL,
    Created DATETIME NOT NULL,
    eState INTEGER NOT NULL,
    "From" DATETIME,
    "To" DATETIME,
    FollowUp BIT,
    Description TEXT,
    DiagnoseDate DATETIME,
    Unfall BIT,
    ArbeitsUnfall BIT,
    DArzt BIT,
    Storno BIT NOT NULL DEFAULT 0,
    StornoDate DATETIME,
    KHFrom DATETIME,
    KHTo DATETIME
);

CREATE TABLE ltblILLNESS_STATE_FILEATTACHMENT (
    refIllnessState INTEGER NOT NULL REFERENCES ltblILLNESS_STATE (Id) ON DELETE CASCADE,
    refFileAttachment INTEGER NOT NULL REFERENCES tblFILEATTACHMENT (Id) ON DELETE CASCADE,
    PRIMARY KEY (refIllnessState, refFileAttachment)
);

ALTER TABLE tblABSENCE ADD COLUMN RGB INTEGER NOT NULL DEFAULT 0;
ALTER TABLE tblABSENCE ADD COLUMN AlsoIllness BIT NOT NULL DEFAULT 0;
ALTER TABLE tblABSENCE_BOOKING ADD COLUMN refIllness INTEGER REFERENCES tblILLNESS (Id) ON DELETE SET NULL;
ALTER TABLE tblABSENCE_BOOKING ADD COLUMN eAUState INTEGER;
ALTER TABLE tblMESSAGEPROFILE ADD COLUMN SendToPerson BIT NOT NULL DEFAULT 0;
ALTER TABLE tblMESSAGEPROFILE ADD COLUMN SendToSupervisor BIT NOT NULL DEFAULT 0;
ALTER TABLE tblMESSAGEPROFILE ADD COLUMN SendToDepartment BIT NOT NULL DEFAULT 0;
ALTER TABLE tblMESSAGEPROFILE ADD COLUMN SendToDepartmentLeader BIT NOT NULL DEFAULT 0;
ALTER TABLE tblMESSAGEPROFILE ADD COLUMN SendToGroup BIT NOT NULL DEFAULT 0;
ALTER TABLE tblMESSAGEPROFILE ADD COLUMN SendToGroupLeader BIT NOT NULL DEFAULT 0;

-- The absence bookings (one a day) of illness: absences of the kind illness (11) or that also
-- count as illness.
CREATE VIEW viewABSENCE_BOOKING_ILL AS
    SELECT ab.Id, b.refPerson, b.BookingTime, ab.refAbsence, ab.refIllness, ab.eAUState
    FROM tblBOOKING b JOIN tblABSENCE_BOOKING ab ON ab.refBooking = b.Id JOIN tblABSENCE a ON a.Id = ab.refAbsence
    WHERE b.eType = 5 AND (a.eType = 11 OR a.AlsoIllness = 1);

-- The absence bookings booked directly, and those of absence applications.
CREATE VIEW viewABSENCE_BOOKING_DIRECT AS
    SELECT ab.Id, b.refPerson, b.BookingTime, ab.refAbsence, ab.eDurationState, ab.Duration
    FROM tblBOOKING b JOIN tblABSENCE_BOOKING ab ON ab.refBooking = b.Id
    WHERE b.eType = 5 AND NOT EXISTS (SELECT 1 FROM tblABSAPP_BOOKING x WHERE x.refAbsenceBooking = ab.Id);

CREATE VIEW viewABSENCE_BOOKING_APP AS
    SELECT x.Id, b.refPerson, b.BookingTime, ab.refAbsence, x.Temporary, ab.eDurationState, ab.Duration
    FROM tblBOOKING b JOIN tblABSENCE_BOOKING ab ON ab.refBooking = b.Id JOIN tblABSAPP_BOOKING x ON x.refAbsenceBooking = ab.Id;

-- The absence the illness page books (Id 6), and the events of a sick note (13) and of a
-- certificate's state (14).
INSERT INTO tblABSENCE (Id, Name, eType, IsWorkingTime, AllowedAbsApp, RGB, AlsoIllness) VALUES (6, 'Krankheit', 11, 1, 0, 16711680, 1);
INSERT INTO tblNOTIFICATION_EVENT (eType, Name, Enabled) VALUES (13, 'Krankmeldung', 1), (14, 'Arbeitsunfähigkeitsbescheinigung', 1);
