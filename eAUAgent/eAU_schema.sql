-- The eAU database (SQLite): sick leaves handed over by the time recording, the employees and
-- insurers they concern, and the requests sent to the insurers with their replies. The eAU agent
-- creates the database file from this script when it is missing.
CREATE TABLE tblSETTINGS (
    Id INTEGER PRIMARY KEY,
    MaxDaysBeforeToday INTEGER NOT NULL,
    eAU_2_0 DATETIME NOT NULL
);

CREATE TABLE tblCONFIGURATION (
    Id INTEGER PRIMARY KEY,
    "Key" NVARCHAR(100) NOT NULL UNIQUE,
    StringValue NVARCHAR,
    TimestampValue DATETIME
);

CREATE TABLE tblPERSON (
    Id INTEGER PRIMARY KEY,
    PersonalNoAlpha NVARCHAR(50) NOT NULL UNIQUE,
    Firstname NVARCHAR(100),
    Surname NVARCHAR(100),
    Birthday DATETIME,
    InsuranceNo NVARCHAR(20),
    HealthInsuranceBN NVARCHAR(8)
);

CREATE TABLE tblHEALTHINSURANCE (
    Id INTEGER PRIMARY KEY,
    BN NVARCHAR(8) NOT NULL UNIQUE,
    Name NVARCHAR(200) NOT NULL
);

CREATE TABLE tblSICKLEAVE (
    Id INTEGER PRIMARY KEY,
    IdOriginal INTEGER NOT NULL UNIQUE,
    PersonalNoAlpha NVARCHAR(50),
    AURequiredPeriod INTEGER NOT NULL DEFAULT 0,
    Storno BIT NOT NULL DEFAULT 0,
    Cancellation BIT NOT NULL DEFAULT 0,
    SendAgain BIT NOT NULL DEFAULT 0
);

CREATE TABLE ltblSICKLEAVE_RANGE (
    Id INTEGER PRIMARY KEY,
    refSickLeave INTEGER NOT NULL REFERENCES tblSICKLEAVE (Id) ON DELETE CASCADE,
    "From" DATETIME NOT NULL,
    "To" DATETIME NOT NULL
);

CREATE TABLE tblREQUEST (
    Id INTEGER PRIMARY KEY,
    refSickLeave INTEGER NOT NULL REFERENCES tblSICKLEAVE (Id) ON DELETE CASCADE,
    FileName NVARCHAR(100),
    Created DATETIME NOT NULL,
    Sent DATETIME,
    Error BIT NOT NULL DEFAULT 0,
    -- The time recording took the sent request over as the illness's state.
    Transferred BIT NOT NULL DEFAULT 0
);

CREATE TABLE tblRESPONSE (
    Id INTEGER PRIMARY KEY,
    refRequest INTEGER NOT NULL REFERENCES tblREQUEST (Id) ON DELETE CASCADE,
    Received DATETIME NOT NULL,
    Code INTEGER NOT NULL,
    Message NVARCHAR,
    "From" DATETIME,
    "To" DATETIME,
    -- The certificate's data: follow-up certificate, day of diagnosis, accident, work accident,
    -- accident doctor, its cancellation; a hospital stay.
    FollowUp BIT,
    DiagnoseDate DATETIME,
    Accident BIT,
    WorkAccident BIT,
    DArzt BIT,
    StornoDate DATETIME,
    KHFrom DATETIME,
    KHTo DATETIME,
    -- The time recording took the reply over as the illness's state.
    Transferred BIT NOT NULL DEFAULT 0
);
