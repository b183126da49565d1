CREATE TABLE [dbo].[VersionTable] (
	[Version] [nvarchar] (10) NOT NULL
) ON [PRIMARY]
GO

CREATE TABLE [dbo].[Region] (
	[Id] [int] IDENTITY (1, 1) NOT NULL ,
	[Description] [nvarchar] (50) NULL ,
	[RegionDBName] [nvarchar] (50) NULL ,
	CONSTRAINT [PK_Region] PRIMARY KEY CLUSTERED ([Id]) ON [PRIMARY]
) ON [PRIMARY]
GO

CREATE TABLE [dbo].[ParameterTable] (
	[RegionId] [int] NULL ,
	[LastArchiveDate] [float] NULL ,
	[Alias] [bit] NOT NULL CONSTRAINT [DF_ParameterTable_Alias] DEFAULT (0),
	[ManualAlias] [bit] NOT NULL CONSTRAINT [DF_ParameterTable_ManualAlias] DEFAULT (0)
) ON [PRIMARY]
GO

CREATE TABLE [dbo].[ClientTable] (
	[ClientId] [int] IDENTITY (1, 1) NOT NULL ,
	[PCName] [nvarchar] (50) NOT NULL ,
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

CREATE TABLE [dbo].[AlarmTable] (
	[Id] [int] IDENTITY (1, 1) NOT NULL ,
	[Name] [nvarchar] (50) NOT NULL ,
	CONSTRAINT [PK_AlarmTable] PRIMARY KEY CLUSTERED ([Id]) ON [PRIMARY]
) ON [PRIMARY]
GO

CREATE PROCEDURE [dbo].[usp_Parameter_Alias] @AutoAlias bit, @ManualAlias bit AS
UPDATE ParameterTable SET Alias = @AutoAlias, ManualAlias = @ManualAlias
GO

INSERT INTO ParameterTable (RegionId, LastArchiveDate) VALUES (NULL, NULL)
INSERT INTO FacilityTable (Description) VALUES ('Default Facility')
GO
