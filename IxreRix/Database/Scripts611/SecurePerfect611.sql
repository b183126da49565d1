if not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[IntegrityCheckSetTable]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
CREATE TABLE [dbo].[IntegrityCheckSetTable] (
	[DatabaseName] [nvarchar] (128) NOT NULL ,
	CONSTRAINT [PK_IntegrityCheckSetTable] PRIMARY KEY CLUSTERED ([DatabaseName]) ON [PRIMARY]
) ON [PRIMARY]
GO
