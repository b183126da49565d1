if not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[MutexTable]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
CREATE TABLE [dbo].[MutexTable] (
	[Name] [nvarchar] (50) NOT NULL ,
	[Locked] [bit] NOT NULL CONSTRAINT [DF_MutexTable_Locked] DEFAULT (0),
	CONSTRAINT [PK_MutexTable] PRIMARY KEY CLUSTERED ([Name]) ON [PRIMARY]
) ON [PRIMARY]
GO

if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[usp_MutexUNLock]') and OBJECTPROPERTY(id, N'IsProcedure') = 1)
drop procedure [dbo].[usp_MutexUNLock]
GO

CREATE PROCEDURE [dbo].[usp_MutexUNLock] AS
UPDATE MutexTable SET Locked = 0
GO

if not exists (select * from MutexTable where Name = 'Database')
INSERT INTO MutexTable (Name, Locked) VALUES ('Database', 0)
GO
