// Stand-in for SQL-DMO (SQL Distributed Management Objects, sqldmo.dll), a Microsoft COM library
// that cannot be had here. It holds the objects and members the product's code uses. The COM
// interfaces of one object (X, _X, X2, _X2) and its coclasses (XClass, X2Class) are one chain of
// classes here, so that every cast the code makes between them holds.
using System;
using System.Collections;

namespace SQLDMO
{
	#region Enumerations

	public enum SQLDMO_KEY_TYPE { SQLDMOKey_Unknown = 0, SQLDMOKey_Primary = 1, SQLDMOKey_Unique = 2, SQLDMOKey_Foreign = 3 }

	[Flags]
	public enum SQLDMO_INDEX_TYPE
	{
		SQLDMOIndex_Default = 0, SQLDMOIndex_IgnoreDupKey = 1, SQLDMOIndex_Unique = 2, SQLDMOIndex_Identity = 4,
		SQLDMOIndex_Clustered = 16, SQLDMOIndex_Hypothetical = 32, SQLDMOIndex_PadIndex = 256,
		SQLDMOIndex_DRIPrimaryKey = 2048, SQLDMOIndex_DRIUniqueKey = 4096, SQLDMOIndex_DropExist = 32768,
		SQLDMOIndex_NoRecompute = 16777216,
	}

	public enum SQLDMO_PROCEDURE_TYPE { SQLDMOProc_Unknown = 0, SQLDMOProc_Standard = 1, SQLDMOProc_Extended = 2, SQLDMOProc_Macro = 3, SQLDMOProc_ReplicationFilter = 4 }

	public enum SQLDMO_OBJECT_TYPE
	{
		SQLDMOObj_UserDefinedDatatype = 1, SQLDMOObj_SystemTable = 2, SQLDMOObj_View = 4, SQLDMOObj_UserTable = 8,
		SQLDMOObj_StoredProcedure = 16, SQLDMOObj_Default = 64, SQLDMOObj_Rule = 128, SQLDMOObj_Trigger = 256,
		SQLDMOObj_UserDefinedFunction = 4096, SQLDMOObj_Column = 32768, SQLDMOObj_Index = 65536, SQLDMOObj_Key = 131072,
		SQLDMOObj_Check = 262144,
	}

	public enum SQLDMO_TRIGGER_TYPE { SQLDMOTrig_Unknown = 0, SQLDMOTrig_Insert = 1, SQLDMOTrig_Update = 2, SQLDMOTrig_Delete = 4, SQLDMOTrig_All = 7 }

	public enum SQLDMO_FULLTEXTSTATUS_TYPE { SQLDMOFullTextStatus_Idle = 0, SQLDMOFullTextStatus_Full = 1, SQLDMOFullTextStatus_Incremental = 2 }

	public enum SQLDMO_FREQUENCY_TYPE
	{
		SQLDMOFreq_Unknown = 0, SQLDMOFreq_OneTime = 1, SQLDMOFreq_Once = SQLDMOFreq_OneTime, SQLDMOFreq_Daily = 4,
		SQLDMOFreq_Weekly = 8, SQLDMOFreq_Monthly = 16,
	}

	public enum SQLDMO_FREQSUB_TYPE { SQLDMOFreqSub_Unknown = 0, SQLDMOFreqSub_Once = 1, SQLDMOFreqSub_Minute = 4, SQLDMOFreqSub_Hour = 8 }

	public enum SQLDMO_REPLSECURITY_TYPE { SQLDMOReplSecurity_Normal = 0, SQLDMOReplSecurity_Integrated = 1 }

	[Flags]
	public enum SQLDMO_PUBATTRIB_TYPE { SQLDMOPubAttrib_Default = 0, SQLDMOPubAttrib_AllowPush = 1, SQLDMOPubAttrib_AllowPull = 2, SQLDMOPubAttrib_AllowAnonymous = 4 }

	public enum SQLDMO_PREARTICLE_TYPE
	{
		SQLDMOPreArtl_None = 0, SQLDMOPreCreation_Drop = 1, SQLDMOPreCreation_Delete = 2, SQLDMOPreCreation_Truncate = 3,
	}

	[Flags]
	public enum SQLDMO_CREATIONSCRIPT_TYPE
	{
		SQLDMOCreationScript_DisableScripting = 0, SQLDMOCreationScript_PrimaryObject = 1, SQLDMOCreationScript_ObjectCreation = 1,
		SQLDMOCreationScript_CustomProcs = 2, SQLDMOCreationScript_ClusteredIndexes = 16,
		SQLDMOCreationScript_UDDT2BaseType = 32, SQLDMOCreationScript_UDDTToBaseType = 32,
		SQLDMOCreationScript_NonClusteredIndexes = 64, SQLDMOCreationScript_DRI_PrimaryKey = 128,
		SQLDMOCreationScript_DRIPrimaryKey = 128, SQLDMOCreationScript_DRI_ForeignKeys = 512,
		SQLDMOCreationScript_DRIForeignKeys = 512, SQLDMOCreationScript_DRI_Checks = 1024, SQLDMOCreationScript_DRIChecks = 1024,
		SQLDMOCreationScript_DRI_Defaults = 2048, SQLDMOCreationScript_DRIDefaults = 2048,
		SQLDMOCreationScript_PKUKAsConstraints = 8192, SQLDMOCreationScript_DRI_UniqueKeys = 16384,
		SQLDMOCreationScript_DRIUniqueKeys = 16384,
	}

	public enum SQLDMO_JOBSTEPACTION_TYPE
	{
		SQLDMOJobStepAction_Unknown = 0, SQLDMOJobStepAction_QuitWithSuccess = 1, SQLDMOJobStepAction_QuitWithFailure = 2,
		SQLDMOJobStepAction_GotoNextStep = 3, SQLDMOJobStepAction_GotoStep = 4,
	}

	public enum SQLDMO_GROWTH_TYPE { SQLDMOGrowth_MB = 0, SQLDMOGrowth_Percent = 1 }

	#endregion

	/// <summary>What a member that is not given its behaviour yet throws.</summary>
	internal static class Dmo
	{
		internal static NotImplementedException NI(string strJob = "P9")
		{
			return new NotImplementedException(strJob);
		}
	}

	/// <summary>A SQL-DMO collection: enumerable, Item by name or 1-based number.</summary>
	public class DmoCollection<T> : IEnumerable
	{
		public int Count { get { throw Dmo.NI(); } }
		public T Item(object index, object owner = null) { throw Dmo.NI(); }
		public void Refresh(bool releaseMemberObjects = false) { throw Dmo.NI(); }
		public IEnumerator GetEnumerator() { throw Dmo.NI(); }
	}

	/// <summary>A collection that objects can be added to.</summary>
	public class DmoAddCollection<T, TAdd> : DmoCollection<T>
	{
		public void Add(TAdd item) { throw Dmo.NI(); }
	}

	#region Server and databases

	public class SQLServer
	{
		public bool EnableBcp { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool QuotedIdentifier { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string Name { get { throw Dmo.NI(); } }
		public Databases Databases { get { throw Dmo.NI(); } }
		public Replication Replication { get { throw Dmo.NI("L3"); } }
		public JobServer JobServer { get { throw Dmo.NI("L3"); } }
		public void Connect(object server, object login, object password) { throw Dmo.NI(); }
		public void DisConnect() { throw Dmo.NI(); }
		public void Close() { throw Dmo.NI(); }
	}
	public class SQLServerClass : SQLServer { }

	public class Databases : DmoAddCollection<Database, _Database> { }

	public class _Database
	{
		public string Name { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public Tables Tables { get { throw Dmo.NI(); } }
		public StoredProcedures StoredProcedures { get { throw Dmo.NI(); } }
		public FileGroups FileGroups { get { throw Dmo.NI(); } }
		public TransactionLog TransactionLog { get { throw Dmo.NI(); } }
	}
	public class _Database2 : _Database { }
	public class Database : _Database2 { }
	public class DatabaseClass : Database { }

	public class FileGroups : DmoCollection<FileGroup> { }
	public class _FileGroup
	{
		public DBFiles DBFiles { get { throw Dmo.NI(); } }
	}
	public class FileGroup : _FileGroup { }
	public class FileGroupClass : FileGroup { }

	public class DBFiles : DmoAddCollection<DBFile, _DBFile> { }
	public class _DBFile
	{
		public string Name { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string PhysicalName { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public int Size { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public SQLDMO_GROWTH_TYPE FileGrowthType { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public int FileGrowth { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool PrimaryFile { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
	}
	public class DBFile : _DBFile { }
	public class DBFileClass : DBFile { }

	public class TransactionLog
	{
		public LogFiles LogFiles { get { throw Dmo.NI(); } }
	}
	public class LogFiles : DmoAddCollection<LogFile, _LogFile> { }
	public class _LogFile
	{
		public string Name { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string PhysicalName { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public int Size { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public SQLDMO_GROWTH_TYPE FileGrowthType { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public int FileGrowth { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
	}
	public class LogFile : _LogFile { }
	public class LogFileClass : LogFile { }

	#endregion

	#region Tables and their parts

	public class Tables : DmoAddCollection<Table2, _Table> { }

	public class _Table
	{
		public string Name { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string Owner { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool AnsiNullsStatus { get { throw Dmo.NI(); } }
		public string FileGroup { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string FullTextCatalogName { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool FullTextIndex { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool FullTextIndexActive { get { throw Dmo.NI(); } }
		public int FullTextKeyColumn { get { throw Dmo.NI(); } }
		public SQLDMO_FULLTEXTSTATUS_TYPE FullTextPopulateStatus { get { throw Dmo.NI(); } }
		public bool HasClusteredIndex { get { throw Dmo.NI(); } }
		public bool HasIndex { get { throw Dmo.NI(); } }
		public bool InAlter { get { throw Dmo.NI(); } }
		public bool IsDeleted { get { throw Dmo.NI(); } }
		public bool QuotedIdentifierStatus { get { throw Dmo.NI(); } }
		public bool TableFullTextChangeTrackingOn { get { throw Dmo.NI(); } }
		public bool TableFullTextUpdateIndexOn { get { throw Dmo.NI(); } }
		public string TextFileGroup { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public SQLDMO_OBJECT_TYPE TypeOf { get { throw Dmo.NI(); } }
		public string UniqueIndexForFullText { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public int UserData { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool SystemObject { get { throw Dmo.NI(); } }
		public Columns Columns { get { throw Dmo.NI(); } }
		public Keys Keys { get { throw Dmo.NI(); } }
		public Checks Checks { get { throw Dmo.NI(); } }
		public Indexes Indexes { get { throw Dmo.NI(); } }
		public Triggers Triggers { get { throw Dmo.NI(); } }
		public void BeginAlter() { throw Dmo.NI(); }
		public void DoAlter() { throw Dmo.NI(); }
		public void DoAlterWithNoCheck() { throw Dmo.NI(); }
		public void Remove() { throw Dmo.NI(); }
		public void Refresh() { throw Dmo.NI(); }
	}
	public class _Table2 : _Table { }
	public class Table : _Table2 { }
	public class Table2 : Table { }
	public class TableClass : Table2 { }
	public class Table2Class : TableClass { }

	public class Columns : DmoAddCollection<Column2, _Column> { }

	public class _Column
	{
		public string Name { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public int ID { get { throw Dmo.NI(); } }
		public bool AllowNulls { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool AnsiPaddingStatus { get { throw Dmo.NI(); } }
		public string Collation { get { throw Dmo.NI(); } }
		public string ComputedText { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string Datatype { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string Default { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string DefaultOwner { get { throw Dmo.NI(); } }
		public DRIDefault DRIDefault { get { throw Dmo.NI(); } }
		public string FullTextImageColumnType { get { throw Dmo.NI(); } }
		public bool FullTextIndex { get { throw Dmo.NI(); } }
		public bool Identity { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public int IdentityIncrement { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public int IdentitySeed { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool InPrimaryKey { get { throw Dmo.NI(); } }
		public bool IsComputed { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool IsRowGuidCol { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public int Length { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool NotForRepl { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public int NumericPrecision { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public int NumericScale { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string PhysicalDatatype { get { throw Dmo.NI(); } }
		public string Rule { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string RuleOwner { get { throw Dmo.NI(); } }
		public SQLDMO_OBJECT_TYPE TypeOf { get { throw Dmo.NI(); } }
		public int UserData { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
	}
	public class _Column2 : _Column { }
	public class Column : _Column2 { }
	public class Column2 : Column { }
	public class ColumnClass : Column2 { }
	public class Column2Class : ColumnClass { }

	public class DRIDefault
	{
		public string Name { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string Text { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public SQLDMO_OBJECT_TYPE TypeOf { get { throw Dmo.NI(); } }
		public int UserData { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public void Remove() { throw Dmo.NI(); }
	}

	public class Keys : DmoAddCollection<Key, _Key> { }
	public class _Key
	{
		public string Name { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool Checked { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool Clustered { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool ExcludeReplication { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string FileGroup { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public Names KeyColumns { get { throw Dmo.NI(); } }
		public Names ReferencedColumns { get { throw Dmo.NI(); } }
		public string ReferencedKey { get { throw Dmo.NI(); } }
		public string ReferencedTable { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public SQLDMO_KEY_TYPE Type { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public SQLDMO_OBJECT_TYPE TypeOf { get { throw Dmo.NI(); } }
		public int UserData { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public void Remove() { throw Dmo.NI(); }
	}
	public class Key : _Key { }
	public class KeyClass : Key { }

	/// <summary>A list of names, 1-based.</summary>
	public class Names : IEnumerable
	{
		public int Count { get { throw Dmo.NI(); } }
		public string Item(object index) { throw Dmo.NI(); }
		public void Add(string name) { throw Dmo.NI(); }
		public IEnumerator GetEnumerator() { throw Dmo.NI(); }
	}

	public class Checks : DmoAddCollection<Check, _Check> { }
	public class _Check
	{
		public string Name { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool Checked { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool ExcludeReplication { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string Text { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public SQLDMO_OBJECT_TYPE TypeOf { get { throw Dmo.NI(); } }
		public int UserData { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public void Remove() { throw Dmo.NI(); }
	}
	public class Check : _Check { }
	public class CheckClass : Check { }

	public class Indexes : DmoAddCollection<Index2, _Index> { }
	public class _Index
	{
		public string Name { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string FileGroup { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string IndexedColumns { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool IndexOnTable { get { throw Dmo.NI(); } }
		public bool IsFullTextKey { get { throw Dmo.NI(); } }
		public bool IsOnComputed { get { throw Dmo.NI(); } }
		public bool NoRecompute { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool StatisticsIndex { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public SQLDMO_INDEX_TYPE Type { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public SQLDMO_OBJECT_TYPE TypeOf { get { throw Dmo.NI(); } }
		public int UserData { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public SQLObjectList ListIndexedColumns() { throw Dmo.NI(); }
		public void Remove() { throw Dmo.NI(); }
	}
	public class _Index2 : _Index { }
	public class Index : _Index2 { }
	public class Index2 : Index { }
	public class IndexClass : Index2 { }
	public class Index2Class : IndexClass { }

	/// <summary>A list of objects, 1-based.</summary>
	public class SQLObjectList : IEnumerable
	{
		public int Count { get { throw Dmo.NI(); } }
		public object Item(object index) { throw Dmo.NI(); }
		public IEnumerator GetEnumerator() { throw Dmo.NI(); }
	}

	public class Triggers : DmoAddCollection<Trigger2, _Trigger> { }
	public class _Trigger
	{
		public string Name { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string Owner { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool AfterTrigger { get { throw Dmo.NI(); } }
		public bool AnsiNullsStatus { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool Enabled { get { throw Dmo.NI(); } }
		public bool Encrypted { get { throw Dmo.NI(); } }
		public bool InsteadOfTrigger { get { throw Dmo.NI(); } }
		public bool IsDeleted { get { throw Dmo.NI(); } }
		public bool QuotedIdentifierStatus { get { throw Dmo.NI(); } }
		public string Text { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public SQLDMO_TRIGGER_TYPE Type { get { throw Dmo.NI(); } }
		public SQLDMO_OBJECT_TYPE TypeOf { get { throw Dmo.NI(); } }
		public int UserData { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool SystemObject { get { throw Dmo.NI(); } }
		public void Remove() { throw Dmo.NI(); }
	}
	public class _Trigger2 : _Trigger { }
	public class Trigger : _Trigger2 { }
	public class Trigger2 : Trigger { }
	public class TriggerClass : Trigger2 { }
	public class Trigger2Class : TriggerClass { }

	public class StoredProcedures : DmoAddCollection<StoredProcedure2, _StoredProcedure> { }
	public class _StoredProcedure
	{
		public string Name { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string Owner { get { throw Dmo.NI(); } }
		public bool AnsiNullsStatus { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool Encrypted { get { throw Dmo.NI(); } }
		public bool QuotedIdentifierStatus { get { throw Dmo.NI(); } }
		public bool Startup { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public string Text { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public SQLDMO_PROCEDURE_TYPE Type { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public SQLDMO_OBJECT_TYPE TypeOf { get { throw Dmo.NI(); } }
		public int UserData { get { throw Dmo.NI(); } set { throw Dmo.NI(); } }
		public bool SystemObject { get { throw Dmo.NI(); } }
		public void Remove() { throw Dmo.NI(); }
	}
	public class _StoredProcedure2 : _StoredProcedure { }
	public class StoredProcedure : _StoredProcedure2 { }
	public class StoredProcedure2 : StoredProcedure { }
	public class StoredProcedureClass : StoredProcedure2 { }
	public class StoredProcedure2Class : StoredProcedureClass { }

	#endregion

	#region Replication

	public class Replication
	{
		public Distributor Distributor { get { throw Dmo.NI("L3"); } }
		public Publisher Publisher { get { throw Dmo.NI("L3"); } }
		public ReplicationDatabases ReplicationDatabases { get { throw Dmo.NI("L3"); } }
	}

	public class Distributor
	{
		public bool DistributorInstalled { get { throw Dmo.NI("L3"); } }
		public bool DistributorAvailable { get { throw Dmo.NI("L3"); } }
		public bool IsDistributionPublisher { get { throw Dmo.NI("L3"); } }
		public string DistributionServer { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public DistributionDatabases DistributionDatabases { get { throw Dmo.NI("L3"); } }
		public DistributionPublishers DistributionPublishers { get { throw Dmo.NI("L3"); } }
		public void SetUpDistributorPassword(string password) { throw Dmo.NI("L3"); }
		public void Install() { throw Dmo.NI("L3"); }
		public void Uninstall() { throw Dmo.NI("L3"); }
	}

	public class DistributionDatabases : DmoAddCollection<DistributionDatabase, _DistributionDatabase> { }
	public class _DistributionDatabase
	{
		public string Name { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string StandardLogin { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string StandardPassword { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string LogFolder { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string DataFolder { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
	}
	public class DistributionDatabase : _DistributionDatabase { }
	public class DistributionDatabaseClass : DistributionDatabase { }

	public class DistributionPublishers : DmoAddCollection<DistributionPublisher, _DistributionPublisher> { }
	public class _DistributionPublisher
	{
		public string Name { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string DistributionDatabase { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string DistributionWorkingDirectory { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public ReplicationSecurity PublisherSecurity { get { throw Dmo.NI("L3"); } }
	}
	public class DistributionPublisher : _DistributionPublisher { }
	public class DistributionPublisherClass : DistributionPublisher { }

	public class ReplicationSecurity
	{
		public SQLDMO_REPLSECURITY_TYPE SecurityMode { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string StandardLogin { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string StandardPassword { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
	}

	public class Publisher
	{
		public RegisteredSubscribers RegisteredSubscribers { get { throw Dmo.NI("L3"); } }
	}

	public class RegisteredSubscribers : DmoAddCollection<RegisteredSubscriber, _RegisteredSubscriber> { }
	public class _RegisteredSubscriber
	{
		public string Name { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string Description { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public Schedule DefaultMergeSchedule { get { throw Dmo.NI("L3"); } }
		public ReplicationSecurity ReplicationSecurity { get { throw Dmo.NI("L3"); } }
		public void BeginAlter() { throw Dmo.NI("L3"); }
		public void DoAlter() { throw Dmo.NI("L3"); }
		public void Remove() { throw Dmo.NI("L3"); }
	}
	public class RegisteredSubscriber : _RegisteredSubscriber { }
	public class RegisteredSubscriberClass : RegisteredSubscriber { }

	public class ReplicationDatabases : DmoCollection<ReplicationDatabase> { }
	public class _ReplicationDatabase
	{
		public string Name { get { throw Dmo.NI("L3"); } }
		public bool EnableMergePublishing { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public MergePublications MergePublications { get { throw Dmo.NI("L3"); } }
	}
	public class ReplicationDatabase : _ReplicationDatabase { }

	public class MergePublications : DmoAddCollection<MergePublication, _MergePublication> { }
	public class _MergePublication
	{
		public string Name { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string Description { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public SQLDMO_PUBATTRIB_TYPE PublicationAttributes { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public bool KeepPartitionChanges { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public MergeArticles MergeArticles { get { throw Dmo.NI("L3"); } }
		public MergeSubscriptions MergeSubscriptions { get { throw Dmo.NI("L3"); } }
		public void Remove() { throw Dmo.NI("L3"); }
		public void RefreshChildren() { throw Dmo.NI("L3"); }
	}
	public class _MergePublication2 : _MergePublication { }
	public class MergePublication : _MergePublication2 { }
	public class MergePublicationClass : MergePublication { }

	public class MergeArticles : DmoAddCollection<MergeArticle, _MergeArticle> { }
	public class _MergeArticle
	{
		public string Name { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string Description { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string SourceObjectName { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string SourceObjectOwner { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string SubsetFilterClause { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public bool ColumnTracking { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public bool AutoIdentityRange { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public int IdentityRangeThreshold { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public object PublisherIdentityRangeSize { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public object SubscriberIdentityRangeSize { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public SQLDMO_PREARTICLE_TYPE PreCreationMethod { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public SQLDMO_CREATIONSCRIPT_TYPE CreationScriptOptions { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
	}
	public class _MergeArticle2 : _MergeArticle { }
	public class MergeArticle : _MergeArticle2 { }
	public class MergeArticleClass : MergeArticle { }

	public class MergeSubscriptions : DmoAddCollection<MergeSubscription, _MergeSubscription> { }
	public class _MergeSubscription
	{
		public string Description { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string SubscriptionDB { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string Subscriber { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public Schedule MergeSchedule { get { throw Dmo.NI("L3"); } }
		public string MergeJobID { get { throw Dmo.NI("L3"); } }
		public void Remove() { throw Dmo.NI("L3"); }
	}
	public class MergeSubscription : _MergeSubscription { }
	public class MergeSubscriptionClass : MergeSubscription { }

	public class Schedule
	{
		public SQLDMO_FREQUENCY_TYPE FrequencyType { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public int FrequencyInterval { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public SQLDMO_FREQSUB_TYPE FrequencySubDay { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public int FrequencySubDayInterval { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public int ActiveStartDate { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public int ActiveStartTimeOfDay { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public void DoAlter() { throw Dmo.NI("L3"); }
	}

	#endregion

	#region Agent jobs

	public class JobServer
	{
		public Jobs Jobs { get { throw Dmo.NI("L3"); } }
		public Job GetJobByID(string jobId, bool refresh = false) { throw Dmo.NI("L3"); }
		public void RemoveJobByID(string jobId) { throw Dmo.NI("L3"); }
		public void Refresh() { throw Dmo.NI("L3"); }
	}

	public class Jobs : DmoCollection<Job> { }
	public class _Job
	{
		public string Name { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string Category { get { throw Dmo.NI("L3"); } }
		public JobSchedules JobSchedules { get { throw Dmo.NI("L3"); } }
		public JobSteps JobSteps { get { throw Dmo.NI("L3"); } }
		public void BeginAlter() { throw Dmo.NI("L3"); }
		public void DoAlter() { throw Dmo.NI("L3"); }
		public void Remove() { throw Dmo.NI("L3"); }
	}
	public class Job : _Job { }

	public class JobSchedules : DmoCollection<JobSchedule> { }
	public class JobSchedule
	{
		public Schedule Schedule { get { throw Dmo.NI("L3"); } }
	}

	public class JobSteps : DmoAddCollection<JobStep, _JobStep>
	{
		public JobStep ItemByID(int stepId) { throw Dmo.NI("L3"); }
	}
	public class _JobStep
	{
		public int StepID { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string Name { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public string Command { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public SQLDMO_JOBSTEPACTION_TYPE OnSuccessAction { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public SQLDMO_JOBSTEPACTION_TYPE OnFailAction { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public int OnSuccessStep { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public int OnFailStep { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public int RetryAttempts { get { throw Dmo.NI("L3"); } set { throw Dmo.NI("L3"); } }
		public void BeginAlter() { throw Dmo.NI("L3"); }
		public void DoAlter() { throw Dmo.NI("L3"); }
	}
	public class JobStep : _JobStep { }
	public class JobStepClass : JobStep { }

	#endregion
}
