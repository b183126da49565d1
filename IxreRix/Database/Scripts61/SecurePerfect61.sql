if not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[CameraTable]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
CREATE TABLE [dbo].[CameraTable] (
	[Id] [int] IDENTITY (1, 1) NOT NULL ,
	[Description] [nvarchar] (50) NULL ,
	[DVRId] [int] NULL ,
	CONSTRAINT [PK_CameraTable] PRIMARY KEY CLUSTERED ([Id]) ON [PRIMARY] ,
	CONSTRAINT [FK_CameraTable_DVMRTable] FOREIGN KEY ([DVRId]) REFERENCES [dbo].[DVMRTable] ([Id])
) ON [PRIMARY]
GO
