CREATE TABLE [dbo].[OperatorHistoryTable] (
	[Id] [int] IDENTITY (1, 1) NOT NULL ,
	[Login] [nvarchar] (50) NULL ,
	[Type] [smallint] NULL ,
	[Form] [nvarchar] (100) NULL ,
	[Field] [nvarchar] (100) NULL ,
	[Object] [nvarchar] (255) NULL ,
	[Value] [nvarchar] (255) NULL ,
	[Purpose] [nvarchar] (255) NULL ,
	[HappenedDate] [datetime] NOT NULL ,
	[FacilityId] [int] NULL ,
	CONSTRAINT [PK_OperatorHistoryTable] PRIMARY KEY CLUSTERED ([Id]) ON [PRIMARY]
) ON [PRIMARY]
GO
