if not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[DVMRTable]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
CREATE TABLE [dbo].[DVMRTable] (
	[Id] [int] IDENTITY (1, 1) NOT NULL ,
	[Description] [nvarchar] (50) NULL ,
	[ClientId] [int] NULL ,
	CONSTRAINT [PK_DVMRTable] PRIMARY KEY CLUSTERED ([Id]) ON [PRIMARY]
) ON [PRIMARY]
GO

if not exists (select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = 'Region' and COLUMN_NAME = 'IsGlobal')
ALTER TABLE [dbo].[Region] ADD [IsGlobal] [bit] NOT NULL CONSTRAINT [DF_Region_IsGlobal] DEFAULT (0)
GO

if not exists (select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = 'Region' and COLUMN_NAME = 'LicenseNumber')
ALTER TABLE [dbo].[Region] ADD [LicenseNumber] [nvarchar] (50) NULL
GO

if not exists (select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = 'Region' and COLUMN_NAME = 'SPReplicationSchedule')
ALTER TABLE [dbo].[Region] ADD [SPReplicationSchedule] [int] NOT NULL CONSTRAINT [DF_Region_SPReplicationSchedule] DEFAULT (5)
GO

if not exists (select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = 'Region' and COLUMN_NAME = 'HistoryReplicationSchedule')
ALTER TABLE [dbo].[Region] ADD [HistoryReplicationSchedule] [int] NOT NULL CONSTRAINT [DF_Region_HistoryReplicationSchedule] DEFAULT (30)
GO

if not exists (select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = 'ParameterTable' and COLUMN_NAME = 'UniqueEmpNum')
ALTER TABLE [dbo].[ParameterTable] ADD [UniqueEmpNum] [int] NOT NULL CONSTRAINT [DF_ParameterTable_UniqueEmpNum] DEFAULT (0)
GO

if not exists (select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = 'ClientTable' and COLUMN_NAME = 'RegionId')
ALTER TABLE [dbo].[ClientTable] ADD [RegionId] [int] NULL
GO
