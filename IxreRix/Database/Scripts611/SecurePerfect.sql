CREATE TABLE [dbo].[VersionTable] (
	[Version] [nvarchar] (10) NOT NULL
) ON [PRIMARY]
GO

CREATE TABLE [dbo].[Region] (
	[Id] [int] IDENTITY (1, 1) NOT NULL ,
	[Description] [nvarchar] (50) NULL ,
	[RegionDBName] [nvarchar] (50) NULL ,
	[IsGlobal] [bit] NOT NULL CONSTRAINT [DF_Region_IsGlobal] DEFAULT (0),
	[LicenseNumber] [nvarchar] (50) NULL ,
	[SPReplicationSchedule] [int] NOT NULL CONSTRAINT [DF_Region_SPReplicationSchedule] DEFAULT (5),
	[HistoryReplicationSchedule] [int] NOT NULL CONSTRAINT [DF_Region_HistoryReplicationSchedule] DEFAULT (30),
	CONSTRAINT [PK_Region] PRIMARY KEY CLUSTERED ([Id]) ON [PRIMARY]
) ON [PRIMARY]
GO

CREATE TABLE [dbo].[ParameterTable] (
	[RegionId] [int] NULL ,
	[LastArchiveDate] [float] NULL ,
	[Alias] [bit] NOT NULL CONSTRAINT [DF_ParameterTable_Alias] DEFAULT (0),
	[ManualAlias] [bit] NOT NULL CONSTRAINT [DF_ParameterTable_ManualAlias] DEFAULT (0),
	[UniqueEmpNum] [int] NOT NULL CONSTRAINT [DF_ParameterTable_UniqueEmpNum] DEFAULT (0)
) ON [PRIMARY]
GO

CREATE TABLE [dbo].[ClientTable] (
	[ClientId] [int] IDENTITY (1, 1) NOT NULL ,
	[PCName] [nvarchar] (50) NOT NULL ,
	[RegionId] [int] NULL ,
	CONSTRAINT [PK_ClientTable] PRIMARY KEY CLUSTERED ([ClientId]) ON [PRIMARY]
) ON [PRIMARY]
GO

CREATE TABLE [dbo].[FacilityTable] (
	[Id] [int] IDENTITY (1, 1) NOT NULL ,
	[Description] [nvarchar] (50) NULL ,
	CONSTRAINT [PK_FacilityTable] PRIMARY KEY CLUSTERED ([Id]) ON [PRIMARY]
) ON [PRIMARY]
GO

CREATE TABLE [dbo].[OperatorTable] (
	[Id] [int] IDENTITY (1, 1) NOT NULL ,
	[Login] [nvarchar] (50) NOT NULL ,
	[Name] [nvarchar] (50) NULL ,
	[Password] [nvarchar] (100) NULL ,
	[PermissionId] [int] NULL ,
	[FacilityId] [int] NULL ,
	[LanguageId] [int] NULL ,
	[Modified] [float] NULL ,
	[PasswordEncrypted] [bit] NULL CONSTRAINT [DF_OperatorTable_PasswordEncrypted] DEFAULT (1),
	CONSTRAINT [PK_OperatorTable] PRIMARY KEY CLUSTERED ([Id]) ON [PRIMARY] ,
	CONSTRAINT [IX_OperatorTable_Login] UNIQUE NONCLUSTERED ([Login]) ON [PRIMARY] ,
	CONSTRAINT [FK_OperatorTable_FacilityTable] FOREIGN KEY ([FacilityId]) REFERENCES [dbo].[FacilityTable] ([Id])
) ON [PRIMARY]
GO

CREATE TABLE [dbo].[FacilityToOperatorMapTable] (
	[OperatorId] [int] NOT NULL ,
	[FacilityId] [int] NOT NULL ,
	[WorkFacility] [bit] NULL ,
	[Modified] [float] NULL ,
	CONSTRAINT [PK_FacilityToOperatorMapTable] PRIMARY KEY CLUSTERED ([OperatorId], [FacilityId]) ON [PRIMARY] ,
	CONSTRAINT [FK_FacilityToOperatorMapTable_OperatorTable] FOREIGN KEY ([OperatorId]) REFERENCES [dbo].[OperatorTable] ([Id]) ,
	CONSTRAINT [FK_FacilityToOperatorMapTable_FacilityTable] FOREIGN KEY ([FacilityId]) REFERENCES [dbo].[FacilityTable] ([Id])
) ON [PRIMARY]
GO

CREATE TABLE [dbo].[MutexTable] (
	[Name] [nvarchar] (50) NOT NULL ,
	[Locked] [bit] NOT NULL CONSTRAINT [DF_MutexTable_Locked] DEFAULT (0),
	CONSTRAINT [PK_MutexTable] PRIMARY KEY CLUSTERED ([Name]) ON [PRIMARY]
) ON [PRIMARY]
GO

CREATE TABLE [dbo].[AlarmGroupTable] (
	[Id] [int] IDENTITY (1, 1) NOT NULL ,
	[Description] [nvarchar] (50) NULL ,
	CONSTRAINT [PK_AlarmGroupTable] PRIMARY KEY CLUSTERED ([Id]) ON [PRIMARY]
) ON [PRIMARY]
GO

CREATE TABLE [dbo].[AlarmTable] (
	[Id] [int] IDENTITY (1, 1) NOT NULL ,
	[Name] [nvarchar] (50) NOT NULL ,
	[Description] [nvarchar] (100) NULL ,
	[AlarmGroupId] [int] NULL ,
	CONSTRAINT [PK_AlarmTable] PRIMARY KEY CLUSTERED ([Id]) ON [PRIMARY] ,
	CONSTRAINT [FK_AlarmTable_AlarmGroupTable] FOREIGN KEY ([AlarmGroupId]) REFERENCES [dbo].[AlarmGroupTable] ([Id])
) ON [PRIMARY]
GO

CREATE TABLE [dbo].[DVMRTable] (
	[Id] [int] IDENTITY (1, 1) NOT NULL ,
	[Description] [nvarchar] (50) NULL ,
	[ClientId] [int] NULL ,
	CONSTRAINT [PK_DVMRTable] PRIMARY KEY CLUSTERED ([Id]) ON [PRIMARY]
) ON [PRIMARY]
GO

CREATE TABLE [dbo].[CameraTable] (
	[Id] [int] IDENTITY (1, 1) NOT NULL ,
	[Description] [nvarchar] (50) NULL ,
	[DVRId] [int] NULL ,
	CONSTRAINT [PK_CameraTable] PRIMARY KEY CLUSTERED ([Id]) ON [PRIMARY] ,
	CONSTRAINT [FK_CameraTable_DVMRTable] FOREIGN KEY ([DVRId]) REFERENCES [dbo].[DVMRTable] ([Id])
) ON [PRIMARY]
GO

CREATE TABLE [dbo].[DiagnosticTable] (
	[Id] [int] IDENTITY (1, 1) NOT NULL ,
	[Name] [nvarchar] (50) NOT NULL ,
	[DiagLevel] [int] NOT NULL CONSTRAINT [DF_DiagnosticTable_DiagLevel] DEFAULT (0),
	CONSTRAINT [PK_DiagnosticTable] PRIMARY KEY CLUSTERED ([Id]) ON [PRIMARY]
) ON [PRIMARY]
GO

CREATE TABLE [dbo].[IntegrityCheckSetTable] (
	[DatabaseName] [nvarchar] (128) NOT NULL ,
	CONSTRAINT [PK_IntegrityCheckSetTable] PRIMARY KEY CLUSTERED ([DatabaseName]) ON [PRIMARY]
) ON [PRIMARY]
GO

CREATE PROCEDURE [dbo].[usp_Parameter_Alias] @AutoAlias bit, @ManualAlias bit AS
UPDATE ParameterTable SET Alias = @AutoAlias, ManualAlias = @ManualAlias
GO

CREATE PROCEDURE [dbo].[usp_MutexUNLock] AS
UPDATE MutexTable SET Locked = 0
GO

INSERT INTO ParameterTable (RegionId, LastArchiveDate) VALUES (NULL, NULL)
INSERT INTO FacilityTable (Description) VALUES ('Default Facility')
INSERT INTO MutexTable (Name, Locked) VALUES ('Database', 0)
INSERT INTO DiagnosticTable (Name) VALUES ('API')
INSERT INTO DiagnosticTable (Name) VALUES ('DI')
INSERT INTO DiagnosticTable (Name) VALUES ('DBTrigger')
INSERT INTO DiagnosticTable (Name) VALUES ('GuardTour')
INSERT INTO DiagnosticTable (Name) VALUES ('DigitalOutput')
INSERT INTO IntegrityCheckSetTable (DatabaseName) VALUES ('SecurePerfect')
INSERT INTO IntegrityCheckSetTable (DatabaseName) VALUES ('SecurePerfectArchive')
INSERT INTO IntegrityCheckSetTable (DatabaseName) VALUES ('SecurePerfectHistory')
GO
