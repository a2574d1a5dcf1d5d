-- Mimerex monitoring database: the tables, functions and procedure the monitoring code uses, and the rows it reads.

CREATE TABLE tDb (
    iDbVersion int NOT NULL,
    Version nvarchar(50) NULL
)

CREATE TABLE tComputer (
    iComputerId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    sComputer nvarchar(255) NOT NULL,
    dComputerRemoved datetime NULL,
    dComputerMonitoringAgentLastDataTransitionTry datetime NULL,
    dComputerMonitoringAgentLastDataTransition datetime NULL,
    sComputerMonitoringAgentVersion nvarchar(255) NULL,
    dComputerMonitoringAgentVersionLastDetected datetime NULL,
    RuntimeHoursMonth0 float NULL, RuntimeHoursMonth1 float NULL, RuntimeHoursMonth2 float NULL, RuntimeHoursMonth3 float NULL,
    RuntimeHoursMonth4 float NULL, RuntimeHoursMonth5 float NULL, RuntimeHoursMonth6 float NULL, RuntimeHoursMonth7 float NULL,
    RuntimeHoursMonth8 float NULL, RuntimeHoursMonth9 float NULL, RuntimeHoursMonth10 float NULL, RuntimeHoursMonth11 float NULL,
    RuntimeHoursMonth12 float NULL
)

CREATE TABLE tPerson (
    iPersonId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    sPersonLogin nvarchar(255) NULL,
    SamAccountName nvarchar(255) NULL,
    sPerson nvarchar(255) NULL,
    dPersonCreated datetime NULL,
    dPersonRemoved datetime NULL,
    bPersonSystem bit NOT NULL,
    bHidden bit NOT NULL,
    bPersonShared bit NOT NULL,
    bPersonAccountDisabled bit NOT NULL,
    TimeZone nvarchar(100) NULL
)

CREATE TABLE tRegisteredUser (
    liPersonId int NOT NULL,
    dRegistered datetime NOT NULL
)

CREATE TABLE tProperty (
    sProperty nvarchar(255) NOT NULL PRIMARY KEY,
    sPropertyValue nvarchar(4000) NULL,
    iPropertyValue int NULL,
    dPropertyValue datetime NULL,
    bPropertyValue bit NULL
)

CREATE TABLE tUserLogin (
    iUserLoginId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    dUserLoginSessionStart datetime NULL,
    SessionStartUtc datetime NULL,
    dUserLoginSessionStop datetime NULL,
    liUserLoginPersonId int NULL,
    liUserLoginComputerId int NULL
)

CREATE TABLE tblFile (
    intFileId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    txtName nvarchar(255) NULL,
    txtExt nvarchar(255) NULL,
    intSize int NULL,
    ProductId int NULL,
    Monitoring bit NULL,
    iInsertSourceRecordAuxId int NULL,
    Hash varbinary(20) NULL
)

CREATE TABLE tblFileStringInfo (
    lintFileId int NOT NULL,
    intLanguage int NULL,
    intCodePage int NULL,
    txtComments nvarchar(255) NULL,
    txtCompanyName nvarchar(255) NULL,
    txtFileDescription nvarchar(255) NULL,
    txtFileVersion nvarchar(255) NULL,
    txtInternalName nvarchar(255) NULL,
    txtLegalCopyright nvarchar(255) NULL,
    txtLegalTrademarks nvarchar(255) NULL,
    txtOriginalFilename nvarchar(255) NULL,
    txtProductName nvarchar(255) NULL,
    txtProductVersion nvarchar(255) NULL,
    txtPrivateBuild nvarchar(255) NULL,
    txtSpecialBuild nvarchar(255) NULL
)

CREATE TABLE tblFileVerInfo (
    lintFileId int NOT NULL,
    intFileVersionMS int NULL,
    intFileVersionLS int NULL,
    intProductVersionMS int NULL,
    intProductVersionLS int NULL,
    intFileFlagsMask int NULL,
    intFileFlags int NULL,
    intFileOS int NULL,
    intFileType int NULL,
    intFileSubtype int NULL,
    intFileDateMS int NULL,
    intFileDateLS int NULL
)

CREATE TABLE tblDetFile (
    lintFileId int NOT NULL
)

CREATE TABLE Printer (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(100) NOT NULL,
    Model nvarchar(100) NOT NULL
)

CREATE TABLE PrintJob (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(100) NOT NULL,
    Pages int NOT NULL,
    Color bit NULL,
    Submitted datetime NOT NULL,
    SubmittedUtc datetime NULL,
    PrintedByPersonId int NOT NULL,
    PrintedOnComputerId int NOT NULL,
    PrinterId int NOT NULL,
    PaperType nvarchar(50) NULL
)

CREATE TABLE ProductUsage (
    ComputerId int NOT NULL,
    ProductId int NOT NULL,
    RuntimeHoursMonth0 float NULL, RuntimeHoursMonth1 float NULL, RuntimeHoursMonth2 float NULL, RuntimeHoursMonth3 float NULL,
    RuntimeHoursMonth4 float NULL, RuntimeHoursMonth5 float NULL, RuntimeHoursMonth6 float NULL, RuntimeHoursMonth7 float NULL,
    RuntimeHoursMonth8 float NULL, RuntimeHoursMonth9 float NULL, RuntimeHoursMonth10 float NULL, RuntimeHoursMonth11 float NULL,
    RuntimeHoursMonth12 float NULL
)

CREATE TABLE tUnassignedProcess (
    UniqueFileId int NOT NULL PRIMARY KEY,
    nDurationDays float NULL,
    LastWeekDurationDays float NULL
)

CREATE TABLE tPreComputedDay (
    iPreComputedDayId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    dPreComputedDay datetime NOT NULL,
    nPreComputedDaySecondsElapsed float NULL,
    nPreComputedDayUserInactiveSeconds float NULL,
    nPreComputedDayCpuOverloadSeconds float NULL,
    nPreComputedDayMemoryOverloadSeconds float NULL,
    nPreComputedDayAverageCpuUsage float NULL,
    nPreComputedDayAverageMemoryUsage float NULL,
    ProductId int NULL,
    liPreComputedDayComputerId int NOT NULL,
    liPreComputedDayPersonId int NOT NULL,
    iPrivateMode int NOT NULL,
    Web nvarchar(100) NULL
)

CREATE TABLE tWorkTimeSnapshot (
    dStart datetime NOT NULL,
    dStop datetime NOT NULL,
    liPersonId int NULL
)

CREATE TABLE tblProduct (
    intProductId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intProductUID int NULL,
    txtName nvarchar(255) NULL,
    txtVersion nvarchar(100) NULL,
    txtEdition nvarchar(100) NULL,
    txtCertifiedBy nvarchar(50) NULL,
    bolValid bit NOT NULL,
    AppCategoryId int NULL
)

CREATE TABLE tblFileImage (
    intFileImageId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intOrder int NULL,
    txtCertifiedBy nvarchar(50) NULL,
    bolValid bit NOT NULL,
    bolProductKey bit NOT NULL,
    lintProductId int NOT NULL,
    txtName nvarchar(255) NULL,
    txtExt nvarchar(255) NULL,
    intSize int NULL,
    txtCompanyName nvarchar(255) NULL,
    txtProductName nvarchar(255) NULL,
    txtProductVersion nvarchar(255) NULL,
    intLanguage int NULL,
    txtFileDescription nvarchar(255) NULL,
    intProductVersionMSLo int NULL,
    intProductVersionLSLo int NULL,
    intProductVersionMSHi int NULL,
    intProductVersionLSHi int NULL,
    txtComments nvarchar(255) NULL,
    txtFileVersion nvarchar(255) NULL,
    intFileVersionMSLo int NULL,
    intFileVersionLSLo int NULL,
    intFileVersionMSHi int NULL,
    intFileVersionLSHi int NULL,
    txtInternalName nvarchar(255) NULL,
    txtOriginalFilename nvarchar(255) NULL
)

CREATE TABLE tblVersion (
    dteSwLib datetime NULL
)

CREATE TABLE tblSwLibUpdate (
    dteUpdateStart datetime NULL
)
GO

-- 'corp.example.com\john' -> 'corp\john'; a login without a dotted domain stays as it is.
CREATE FUNCTION dbo.fLastLevelDomain(@Login nvarchar(255)) RETURNS nvarchar(255)
AS
BEGIN
    RETURN (CASE WHEN CHARINDEX('.', @Login) > 0 AND CHARINDEX('.', @Login) < CHARINDEX('\', @Login)
        THEN SUBSTRING(@Login, 1, CHARINDEX('.', @Login) - 1) + SUBSTRING(@Login, CHARINDEX('\', @Login), LEN(@Login))
        ELSE @Login END)
END
GO

-- 'corp\john' -> 'john'.
CREATE FUNCTION dbo.fStripDomain(@Login nvarchar(255)) RETURNS nvarchar(255)
AS
BEGIN
    RETURN (CASE WHEN CHARINDEX('\', @Login) > 0 THEN SUBSTRING(@Login, CHARINDEX('\', @Login) + 1, LEN(@Login)) ELSE @Login END)
END
GO

-- A stored property as text: sPropertyValue, else iPropertyValue.
CREATE FUNCTION dbo.GetProperty(@Name nvarchar(255)) RETURNS nvarchar(4000)
AS
BEGIN
    RETURN (SELECT ISNULL(sPropertyValue, CAST(iPropertyValue AS nvarchar(4000))) FROM tProperty WHERE sProperty = @Name)
END
GO

-- The date at midnight.
CREATE FUNCTION dbo.fDate(@Date datetime) RETURNS datetime
AS
BEGIN
    RETURN (CAST(CAST(@Date AS date) AS datetime))
END
GO

-- The string-table part of FileHash.GetCsvSig: per language, in language order, the language and eight CSV fields.
CREATE FUNCTION dbo.fnFileStringInfoCsvSignature(@FileId int) RETURNS nvarchar(4000)
AS
BEGIN
    RETURN (SELECT STRING_AGG(CAST(intLanguage AS nvarchar(10)) + ';'
        + CASE WHEN DATALENGTH(txtComments) > 0 THEN '"' + REPLACE(txtComments, '"', '""') + '";' ELSE ';' END
        + CASE WHEN DATALENGTH(txtCompanyName) > 0 THEN '"' + REPLACE(txtCompanyName, '"', '""') + '";' ELSE ';' END
        + CASE WHEN DATALENGTH(txtFileDescription) > 0 THEN '"' + REPLACE(txtFileDescription, '"', '""') + '";' ELSE ';' END
        + CASE WHEN DATALENGTH(txtFileVersion) > 0 THEN '"' + REPLACE(txtFileVersion, '"', '""') + '";' ELSE ';' END
        + CASE WHEN DATALENGTH(txtInternalName) > 0 THEN '"' + REPLACE(txtInternalName, '"', '""') + '";' ELSE ';' END
        + CASE WHEN DATALENGTH(txtOriginalFilename) > 0 THEN '"' + REPLACE(txtOriginalFilename, '"', '""') + '";' ELSE ';' END
        + CASE WHEN DATALENGTH(txtProductName) > 0 THEN '"' + REPLACE(txtProductName, '"', '""') + '";' ELSE ';' END
        + CASE WHEN DATALENGTH(txtProductVersion) > 0 THEN '"' + REPLACE(txtProductVersion, '"', '""') + '";' ELSE ';' END, '')
        WITHIN GROUP (ORDER BY intLanguage)
        FROM tblFileStringInfo WHERE lintFileId = @FileId)
END
GO

-- Refreshes the help-desk section rights cache; this database has no such sections.
CREATE PROCEDURE dbo.spUpdateHdSectionRightsCache
AS
    SET NOCOUNT ON
GO

INSERT INTO tDb (iDbVersion, Version) VALUES (100, '100a')
INSERT INTO tProperty (sProperty, iPropertyValue) VALUES ('Mon.Usage.CurrentMonthColumn', 0)
-- Month column 0 counts from the first day of the month the database was created in.
INSERT INTO tProperty (sProperty, dPropertyValue) VALUES ('Mon.Usage.CurrentMonthSince', DATEADD(d, 1 - DATEPART(d, GETUTCDATE()), dbo.fDate(GETUTCDATE())))
INSERT INTO tProperty (sProperty, sPropertyValue) VALUES ('DefaultTimeZone', 'UTC')
GO
