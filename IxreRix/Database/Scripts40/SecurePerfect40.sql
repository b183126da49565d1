if not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[DiagnosticTable]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
CREATE TABLE [dbo].[DiagnosticTable] (
	[Id] [int] IDENTITY (1, 1) NOT NULL ,
	[Name] [nvarchar] (50) NOT NULL ,
	[DiagLevel] [int] NOT NULL CONSTRAINT [DF_DiagnosticTable_DiagLevel] DEFAULT (0),
	CONSTRAINT [PK_DiagnosticTable] PRIMARY KEY CLUSTERED ([Id]) ON [PRIMARY]
) ON [PRIMARY]
GO
