if not exists (select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = 'OperatorTable' and COLUMN_NAME = 'PasswordEncrypted')
ALTER TABLE [dbo].[OperatorTable] ADD [PasswordEncrypted] [bit] NULL
GO

if not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[DF_OperatorTable_PasswordEncrypted]'))
ALTER TABLE [dbo].[OperatorTable] ADD CONSTRAINT [DF_OperatorTable_PasswordEncrypted] DEFAULT (1) FOR [PasswordEncrypted]
GO
