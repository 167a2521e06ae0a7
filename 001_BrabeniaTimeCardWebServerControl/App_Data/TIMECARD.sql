-- The time-recording database in SQLite's dialect. Run once, when the database file is missing.
-- It holds what a first sign-in needs: the program's own person, one administrator whose
-- profile holds every right (user "admin", password "admin", to be changed at the first sign-in),
-- and the settings the sign-in reads.

CREATE TABLE tblREGION (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    LCID INTEGER NOT NULL
);

CREATE TABLE tblPERSON (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Firstname TEXT,
    Surname TEXT,
    PersonalNo TEXT,
    refRegion INTEGER NOT NULL REFERENCES tblREGION (Id)
);

CREATE TABLE tblUSERPROFILE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL
);

-- Function: the number of a Security.Function; Operations: Security.Operation bits (-1 = all).
CREATE TABLE tblUSERPROFILE_RIGHTS (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refUserProfile INTEGER NOT NULL REFERENCES tblUSERPROFILE (Id),
    Function INTEGER NOT NULL,
    Operations INTEGER NOT NULL
);

CREATE TABLE tblUSER (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    UserName TEXT NOT NULL UNIQUE,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id),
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

CREATE TABLE tblUSER_TOTP (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refUser INTEGER NOT NULL REFERENCES tblUSER (Id),
    Secret TEXT,
    Required BIT NOT NULL DEFAULT 0,
    LastToken TEXT,
    LastLogin DATETIME,
    FailCounter INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE tblSETTINGS (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Key TEXT NOT NULL UNIQUE,
    StringValue TEXT,
    IntValue INTEGER,
    BooleanValue BIT,
    TimestampValue DATETIME
);

CREATE TABLE tblUSERSETTINGS (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id),
    Key TEXT NOT NULL,
    StringValue TEXT,
    IntValue INTEGER,
    BooleanValue BIT,
    TimestampValue DATETIME
);

CREATE TABLE tblDEPUTY (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id),
    refPersonDeputy INTEGER NOT NULL REFERENCES tblPERSON (Id),
    "From" DATETIME NOT NULL,
    "To" DATETIME NOT NULL,
    OnlyAbsentDays BIT NOT NULL DEFAULT 0
);

CREATE TABLE tblEVENTLOG (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TableName TEXT NOT NULL,
    TablePk INTEGER NOT NULL,
    ActionTime DATETIME NOT NULL,
    Value TEXT
);

CREATE TABLE tblGROUP (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Department BIT NOT NULL DEFAULT 0,
    Level INTEGER NOT NULL DEFAULT 0,
    Active BIT NOT NULL DEFAULT 1,
    Deleted BIT NOT NULL DEFAULT 0,
    Generated BIT NOT NULL DEFAULT 0
);

CREATE TABLE ltblPERSON_GROUPS (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refGroup INTEGER NOT NULL REFERENCES tblGROUP (Id),
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id),
    Leader BIT NOT NULL DEFAULT 0,
    IsDefault BIT NOT NULL DEFAULT 0,
    ValidFrom DATETIME,
    ValidTo DATETIME
);

CREATE TABLE tblABSAPP (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id),
    "Begin" DATETIME NOT NULL,
    "End" DATETIME NOT NULL,
    Finished BIT NOT NULL DEFAULT 0,
    Approved BIT NOT NULL DEFAULT 0
);

CREATE TABLE tblCORRAPP (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    refPerson INTEGER NOT NULL REFERENCES tblPERSON (Id),
    BalanceDate DATETIME NOT NULL,
    Finished BIT NOT NULL DEFAULT 0
);

CREATE TABLE tblLICENSE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    NameType TEXT NOT NULL,
    Key TEXT,
    Count INTEGER NOT NULL DEFAULT 0,
    ActivationDate DATETIME,
    LicenseExpirationDate DATETIME NOT NULL,
    LicenceSignature TEXT
);

CREATE TABLE tblREPORT_XTRA_STORAGE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    ReportTemplate TEXT,
    DefaultReport BIT NOT NULL DEFAULT 0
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
    'MaxLoginFailures' AS KeyMaxLoginFailures;

CREATE VIEW viewAllLicences AS
    SELECT Id, NameType, Key, Count, LicenseExpirationDate FROM tblLICENSE;

CREATE VIEW viewABSAPP_ALL_WITH_NOT_FINISHED AS
    SELECT Id, refPerson, "Begin", "End" FROM tblABSAPP WHERE Finished = 0;

-- Every value a setting takes is recorded, so the version history can be read from it.
CREATE TRIGGER trgSETTINGS_INSERT AFTER INSERT ON tblSETTINGS
BEGIN
    INSERT INTO tblEVENTLOG (TableName, TablePk, ActionTime, Value)
    VALUES ('tblSETTINGS', NEW.Id, datetime('now', 'localtime'), COALESCE(NEW.StringValue, CAST(NEW.IntValue AS TEXT)));
END;

CREATE TRIGGER trgSETTINGS_UPDATE AFTER UPDATE ON tblSETTINGS
BEGIN
    INSERT INTO tblEVENTLOG (TableName, TablePk, ActionTime, Value)
    VALUES ('tblSETTINGS', NEW.Id, datetime('now', 'localtime'), COALESCE(NEW.StringValue, CAST(NEW.IntValue AS TEXT)));
END;

INSERT INTO tblREGION (Id, Name, LCID) VALUES (1, 'Deutschland', 1031);

INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion) VALUES (1, '', 'System', 1);
INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion) VALUES (2, '', 'Administrator', 1);

INSERT INTO tblUSERPROFILE (Id, Name) VALUES (1, 'Administrator');
WITH RECURSIVE functions(Number) AS (SELECT 1 UNION ALL SELECT Number + 1 FROM functions WHERE Number < 4095)
INSERT INTO tblUSERPROFILE_RIGHTS (refUserProfile, Function, Operations) SELECT 1, Number, -1 FROM functions;

INSERT INTO tblUSER (UserName, refPerson, PasswordHash, PasswordReseted, refUserProfile)
VALUES ('admin', 2, '10000$+FDzKEmk/j2orft7GQOR6Q==$MVijlVi7CQ+le+mRDwnrj5C/B9OBgCgn5zQQVYCAXAk=', 1, 1);

INSERT INTO tblSETTINGS (Key, IntValue) VALUES ('LoginMode', 1);
INSERT INTO tblSETTINGS (Key, BooleanValue) VALUES ('WinAuthActive', 0);
INSERT INTO tblSETTINGS (Key, BooleanValue) VALUES ('RequireStrongPassword', 1);
INSERT INTO tblSETTINGS (Key, IntValue) VALUES ('MaxLoginFailures', 5);
INSERT INTO tblSETTINGS (Key, StringValue) VALUES ('DbVersion', '26.2.8');
