-- Tables DBController reads and writes. Columns are in the order DBController reads them by
-- position (Select * ... GetInt32(1) and so on), so keep the order when changing a table.

CREATE TABLE VacuumCalibrations (
    FTDISerial nvarchar(50) NOT NULL,
    CalibrationZero int NOT NULL,
    Calibration1000 int NOT NULL,
    Calibration900 int NOT NULL
);

CREATE TABLE VacuumTests (
    Id uniqueidentifier NOT NULL,
    Name nvarchar(100) NULL,
    VacuumImage varbinary(max) NULL,
    CreationTime datetime NULL
);

CREATE TABLE VacuumRevisions (
    Id uniqueidentifier NOT NULL,
    Revision float NOT NULL
);

CREATE TABLE VacuumSetupGuides (
    Id int IDENTITY(1,1) PRIMARY KEY,
    VacuumRevRef uniqueidentifier NOT NULL,
    Text nvarchar(max) NULL,
    Image varbinary(max) NULL
);

CREATE TABLE VacuumFinishGuides (
    Id int IDENTITY(1,1) PRIMARY KEY,
    VacuumRevRef uniqueidentifier NOT NULL,
    Text nvarchar(max) NULL,
    Image varbinary(max) NULL
);

CREATE TABLE Devices (
    Id int IDENTITY(1,1) PRIMARY KEY,
    SerialNumber nvarchar(50) NULL,
    ProcessorID nvarchar(50) NULL,
    CreationTime datetime NULL
);

CREATE TABLE VacuumTestResults (
    Id int IDENTITY(1,1) PRIMARY KEY,
    DeviceRef int NULL,
    VacuumRevRef uniqueidentifier NULL,
    Result nvarchar(50) NULL,
    TestDate datetime NULL,
    FTDISerial nvarchar(50) NULL
);

CREATE TABLE VacuumTestMeasurements (
    Id int IDENTITY(1,1) PRIMARY KEY,
    ResultRef int NOT NULL,
    FTDIValue int NOT NULL,
    mbValue int NOT NULL,
    TestDate datetime NULL
);
