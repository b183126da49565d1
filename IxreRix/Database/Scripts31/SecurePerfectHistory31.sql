if not exists (select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = 'OperatorHistoryTable' and COLUMN_NAME = 'RegionId')
ALTER TABLE [dbo].[OperatorHistoryTable] ADD [RegionId] [int] NULL
GO
