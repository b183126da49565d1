if not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[AlarmGroupTable]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
CREATE TABLE [dbo].[AlarmGroupTable] (
	[Id] [int] IDENTITY (1, 1) NOT NULL ,
	[Description] [nvarchar] (50) NULL ,
	CONSTRAINT [PK_AlarmGroupTable] PRIMARY KEY CLUSTERED ([Id]) ON [PRIMARY]
) ON [PRIMARY]
GO

if not exists (select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = 'AlarmTable' and COLUMN_NAME = 'Description')
ALTER TABLE [dbo].[AlarmTable] ADD [Description] [nvarchar] (100) NULL
GO

if not exists (select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = 'AlarmTable' and COLUMN_NAME = 'AlarmGroupId')
ALTER TABLE [dbo].[AlarmTable] ADD [AlarmGroupId] [int] NULL
GO

if not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[FK_AlarmTable_AlarmGroupTable]') and OBJECTPROPERTY(id, N'IsForeignKey') = 1)
ALTER TABLE [dbo].[AlarmTable] ADD CONSTRAINT [FK_AlarmTable_AlarmGroupTable] FOREIGN KEY ([AlarmGroupId]) REFERENCES [dbo].[AlarmGroupTable] ([Id])
GO
