/*
 * Records changes to a SQLite database in a Journal table grouped into named versions. A one-row
 * Versions table tracks how far the changes have been merged to the cloud and to TreeVault. The
 * constructor binds custom SQL functions and prepares cached commands on the main queue's
 * connection, adds PersonPrivacy and temp triggers when a journal already exists, and subscribes
 * to connection events. AddOperation folds each change into the current version, and starting or
 * finishing journaling creates or drops the journal tables. Cloud and TreeVault share one journal
 * but keep separate sync ids and merged versions.
 */
#pragma warning disable 1591 // disable warning about missing comments
namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Data.Common;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Shared;
using FTM.Shared.CloudSerialization;
using FTM.Shared.Disposables;
using FTM.Data.DF.Utils;

using JournalRecord = FTM.Data.DF.DataObjectProvider.Journal.JournalRecord;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.Cloud;

using Newtonsoft.Json;

public partial class SqLiteJournalProvider : ISQLiteJournalProvider, ITreeVaultJournalExtension, ISQLDisposable {
	#region Constant Members

	public const string JournalTableName = "Journal";
	public const string VersionsTableName = "Versions";

	#endregion // Constant Members

	#region Common Tables With Uid Strings

	/// <summary>
	/// Matched case-insensitively by IsTableSupported. GetMaxIDs reads MAX(Id) from each of them
	/// except Deleted.
	/// </summary>
	public static readonly string[] CommonTablesWithUidStrings = new[] {
		"ChildRelationship", "Fact", "FactType", "HistoryList", "MasterSource", "MediaFile", "MediaLink",
		"Note", "Person", "PersonExternal", "Place", "Publication", "Relationship", "Repository", "Setting",
		"Source", "SourceLink", "Tag", "TagLink", "Task", "Deleted", "Deleted_Detail", "WebLink", "DynamicFilter",
		"DynamicFilterItem", "ChangeMacroCommand", "ChangeCommand", "MediaFileOriginal", "FamilySearchMatches"
	};

	#endregion // Common Tables With Uid Strings

	#region Sync Table With Uid Strings

	/// <summary>
	/// Counted as supported tables and included in GetTotalRecordCount.
	/// </summary>
	public static readonly string[] SyncTablesWithIdStrings = new[] {
		"Sync_Person", "Sync_Relationship", "Sync_Fact", "Sync_FactDelete", "Sync_Weblink",
		"Sync_Note", "Sync_Repository", "Sync_Source", "Sync_Citation", "Sync_CitationReference",
		"Sync_Artifact", "Sync_ArtifactReference", "Sync_State", "Sync_Setting",
		"Sync_Media", "Sync_MediaTag"
	};

	#endregion // Sync Table With Uid Strings

	#region Setting Cloud Related Data Table Names

	/// <summary>
	/// Setting Name values whose StringValue ClearStoredMachinenameAndPathFromSettings sets to
	/// NULL.
	/// </summary>
	public static readonly string[] SettingTableNamesToNullOnFinishJournal =
	{
		"LastFileLocationURI",
		"LastMachine",
	};

	#endregion // Setting Cloud Related Data Table Names

	#region Common Tables Without Uid Strings

	/// <summary>
	/// Excluded from GetMaxIDs.
	/// </summary>
	public static readonly string[] CommonTablesWithoutIdStrings = new[] { "Deleted" };

	#endregion // Common Tables Without Uid Strings

	#region Dynamic Tables Without Uid Strings

	/// <summary>
	/// Included in GetMaxIDs only when the table exists.
	/// </summary>
	public static readonly string[] DynamicTablesWithUidStrings = new[] { SqLiteDynamicFilterIdProvider.sTableName };

	#endregion // Dynamic Tables Without Uid Strings

	#region Cloud Specific Tables

	public static readonly string[] CloudSpecificTables = new[] { "PersonPrivacy" };

	#endregion // Cloud Specific Tables

	/// <summary>
	/// Journaled dynamic tables, counted as supported and included in GetTotalRecordCount.
	/// </summary>
	public static readonly string[] CloudSpecificDynamicJournaledTables = new[] {
		SQLiteContactProvider.sTableName, SQLiteContactDetailProvider.sTableName,
		SQLiteAWNodeProvider.sTableName, SQLiteAWNodeMediaProvider.sTableName, SQLiteStickyNoteProvider.sTableName,
	};
	/// <summary>
	/// The command cache of the Execute call running on this thread, null outside one. Every method
	/// that calls _commandCache.GetCommand must run inside ExecuteSync, ExecuteAsync or
	/// ExecuteSyncOnJournalQueue.
	/// </summary>
	[ThreadStatic]
	private static ISQLiteCommandCache _commandCache = null;
	/// <summary>
	/// Nesting depth of those Execute calls on this thread; the cache is cleared when it drops back
	/// to zero.
	/// </summary>
	[ThreadStatic]
	private static int _calledExecuterCounter = 0;

	#region Fields

	private readonly IDatabaseQueue _databaseQueue;
	/// <summary>
	/// Cached result of IsJournalExist. Starting and finishing journaling set it directly.
	/// </summary>
	private bool? _isJournaling;
	/// <summary>
	/// SQL function object bound to each connection. Its name, taken from its SQLiteFunction
	/// attribute, is used in the trigger SQL.
	/// </summary>
	private readonly AddOperationInJournal _addOperationCustomFunc;
	private readonly string _addOperationCustomFuncName;
	/// <summary>
	/// Non-null means this instance has created its temp triggers on the current connection. A
	/// second create is skipped.
	/// </summary>
	private List<string> _triggersToDelete;
	private ISQLitePrivateCommandCache _privateCommandCache;
	/// <summary>
	/// _treeVaultPendingJobIdIsActual tells whether _cachedTreeVaultPendingJobId matches the
	/// database; false forces a re-read.
	/// </summary>
	private string _cachedTreeVaultPendingJobId;
	private bool _treeVaultPendingJobIdIsActual;
	/// <summary>
	/// Cached sync ids, null until first read. The matching FinishJournaling sets each back to
	/// null.
	/// </summary>
	private Guid? _cloudSyncId;
	private Guid? _treeVaultSyncId;
	private AsyncEvent<bool> _hasChangesChanged;
	private AsyncEvent<bool> _hasTreeVaultChangesChanged;
	private bool _disposedValue;
	/// <summary>
	/// Keyed by lower-case table name. Item1 holds object ids found to be ignored, and Item2 holds
	/// ids checked and kept, so each id's Name is queried once.
	/// </summary>
	private readonly Dictionary<string, Tuple<HashSet<long>, HashSet<long>>> _tablesForIgnoreCheck;

	/// <summary>
	/// Empty-GUID string that StartJournaling returns when no journal existed before.
	/// </summary>
	private readonly string sGuidEmpty;

	#endregion // Fields

	public SqLiteJournalProvider(IDatabaseQueue databaseQueue, IDatabaseQueue journalDatabaseQueue = null) {
		sGuidEmpty = (new Guid()).ToString("D");
		_versionsLockObject = new object();
		// A null journalDatabaseQueue makes all journal-queue work run on the main queue.
		_databaseQueue = databaseQueue ?? throw new ArgumentNullException(nameof(databaseQueue));
		_journalDatabaseQueue = journalDatabaseQueue;
		_addOperationCustomFunc = new AddOperationInJournal(this);
		// Null when the function class has no SQLiteFunction attribute, and InitializeCommands
		// then skips binding it.
		_addOperationCustomFuncName = _addOperationCustomFunc.GetType()
			.GetCustomAttributes(typeof(SQLiteFunctionAttribute), true)
			.Cast<SQLiteFunctionAttribute>()
			.FirstOrDefault()?.Name;

		InitializeCommands();

		_tablesForIgnoreCheck = new Dictionary<string, Tuple<HashSet<long>, HashSet<long>>> {
			{ "setting", Tuple.Create(new HashSet<long>(), new HashSet<long>())}
		};

		ExecuteSync(conn => {
			if (conn == null)
				return;
			// Only with an existing journal: PersonPrivacy is created if missing and filled only
			// when it was created here. A create that throws is treated as if the table already
			// existed, so no fill is attempted.
			if (IsJournalExist(conn)) {
				var isTableExist = SQLitePersonPrivacyProvider.IsTableExist(conn);
				if (!isTableExist)
					try {
						SQLitePersonPrivacyProvider.CreateTable(conn);
					} catch {
						isTableExist = true;
					}

				CreateTrackingTempTriggers(conn);
				if (!isTableExist)
					SQLitePersonPrivacyProvider.FillTheTable(conn);
			}
		});

		_valuesDataConverterPool = new ObjectsPool<ValuesDataConverter>(() => new ValuesDataConverter(null));

		SubscribeDatabaseQueueConnectionEvents();

		_hasChangesChanged = new AsyncEvent<bool>();
		_hasTreeVaultChangesChanged = new AsyncEvent<bool>();
	}

	/// <summary>
	/// Runs on the main queue, binds the custom functions to its connection and builds the lazy
	/// Journal commands over that connection. After DisposeCommands, it runs again on reopen and on
	/// schema change, so the commands follow the connection the queue hands out then.
	/// </summary>
	private void InitializeCommands()
	{
		ExecuteSync(conn => {
			if (conn == null)
				return;
			conn.BindFunction(new GenerateUid());
			if (_addOperationCustomFuncName != null)
				conn.BindFunction(_addOperationCustomFunc);

			_insertCommand = new Lazy<SQLiteCommand>(() =>
				new SQLiteCommand("INSERT INTO Journal (Version, InternalVersion, Time, Type, TableName, OID, "
											 + "ValuesData) VALUES (@version,@internalVersion,@Time,@Type,@TableName,@id,@ValuesData)",
					conn)
				{
					Parameters =
					{
						{"version", DbType.String},
						{"internalVersion", DbType.Int64},
						{"Time", DbType.Double},
						{"Type", DbType.Int32},
						{"TableName", DbType.String},
						{"id", DbType.Int64},
						{"ValuesData", DbType.String},
						// Parameters because the same command instance is executed many times
					}
				});
			_updateCommand = new Lazy<SQLiteCommand>(() =>
				new SQLiteCommand(
					"UPDATE Journal SET Version = @version, InternalVersion=@internalVersion, "
					+ "Type=@Type, ValuesData=@ValuesData WHERE Version=@version AND "
					+ "TableName=@tableName AND OID=@id"
					, conn)
				{
					Parameters =
					{
						{"version", DbType.String},
						{"internalVersion", DbType.Int64},
						{"Type", DbType.Int32},
						{"tableName", DbType.String},
						{"ValuesData", DbType.String},
						{"id", DbType.Int64},
						// Parameters because the same command instance is executed many times
					}
				});
			_removeCommand = new Lazy<SQLiteCommand>(() =>
				new SQLiteCommand("DELETE FROM Journal WHERE Version=@version AND TableName=@tableName AND OID=@id",
					conn)
				{
					Parameters =
					{
						{"id", DbType.Int64},
						{"version", DbType.String},
						{"tableName", DbType.String},
						// Parameters because the same command instance is executed many times
					}
				});
			_removeCommandOnlyWithUpdateOperation = new Lazy<SQLiteCommand>(() =>
				new SQLiteCommand($"DELETE FROM {JournalTableName} WHERE Type = {(int) OperationType.Update} AND Version=@version AND " +
												   "TableName=@tableName AND OID=@id",
					conn)
				{
					Parameters =
					{
						{"id", DbType.Int64},
						{"version", DbType.String},
						{"tableName", DbType.String},
						// Parameters because the same command instance is executed many times
					}
				});
			_selectCommand = new Lazy<SQLiteCommand>(() =>
				new SQLiteCommand("SELECT * FROM Journal WHERE Version=@version AND TableName=@tableName AND OID=@id"
					, conn)
				{
					Parameters =
					{
						{"id", DbType.Int64},
						{"version", DbType.String},
						{"tableName", DbType.String},
						// Parameters because the same command instance is executed many times
					}
				});
			// Unlike the lazy commands, this reader prepares its two statements right away.
			_partiallyRecordInfoReader = new JournalPartiallyRecordInfoReader(conn, DeserializeDictionary);
		});
	}

	#region Versions

	/// <summary>
	/// Lists the distinct versions found in Journal, ordered by internal number, and appends the
	/// current version if it has no rows yet. Returns null without a journal.
	/// </summary>
	public string[] Versions {
		get {
			if (!IsJournalExist()) return null;
			List<string> versions = null;
			ExecuteSync(conn => {
				if (conn == null)
					return;
				versions = GetVersionsFromJournal();
			});
			string current = CurrentJournalVersion;
			if (!versions.Contains(current))
				versions.Add(current);
			return versions.ToArray();
		}
	}

	public string CurrentJournalVersion {
		get {
			if (!IsJournalExist()) return null;
			if (_currentVersion == null)
				ExecuteSync(conn => _currentVersion = GetCurrentJournalVersion());
			return _currentVersion;
		}
	}

	public string VersionMergedToCloud {
		get {
			if (!IsJournalExist()) return null;
			string version = null;
			ExecuteSync(conn => {
				if (conn == null)
					return;
				
				const string sqlText = "SELECT VersionMergedToCloud FROM Versions";
				using var command = _commandCache.GetCommand(sqlText);

				version = ExecuteScalar(command.Object, string.Empty);
			});
			
			// An empty column is reported as null.
			return String.IsNullOrEmpty(version) ? null : version;
		}
		set {
			if (!IsJournalExist()) return;
			
			ExecuteSync(conn => {
				if (conn == null)
					return;
				
				WriteToLog("SqLiteJournalProvider: VersionMergedToCloud set value-" + value);

				const string sqlText = "UPDATE Versions SET VersionMergedToCloud=@cloudversion";
				using var command = _commandCache.GetCommand(sqlText);

				// Null is stored as an empty string, which the getter turns back into null.
				command.Object.Parameters.AddWithValue("cloudversion", value ?? string.Empty);
				command.Object.ExecuteNonQuery();
			});
			// The cloud flag now copies the current-version flag. CleanUploadedRecordsAsync then
			// purges records merged to both targets; it is started and not waited for.
			HasCloudChanges = HasCurrentVersionChanges;
			CleanUploadedRecordsAsync();
		}
	}

	public string PendingJobId {
		get {
			throw new NotImplementedException(nameof(PendingJobId));
		}
		set {
			throw new NotImplementedException(nameof(PendingJobId));
		}
	}

	public void ResetPendingJobId(string jobIdToReset) {
		throw new NotImplementedException(nameof(ResetPendingJobId));
	}

	public Guid SyncId {
		get {
			if (!IsJournalExist()) return Guid.Empty;
			// Read once into _cloudSyncId. An empty or unparseable value caches Guid.Empty, which
			// IsJournaling treats as not journaling.
			if (_cloudSyncId == null) {
				ExecuteSync(conn => {
					if (conn == null) {
						return;
					}
					var sqlText = "SELECT CloudSyncID FROM Versions";
					using var command = _commandCache.GetCommand(sqlText);
					var result = command.Object.ExecuteScalar();
					var guid = Guid.Empty;
					Guid.TryParse(result as string, out guid);
					_cloudSyncId = guid;
				});
			}
			return _cloudSyncId.Value;
		}
	}

	public Guid PeerToPeerSyncId {
		get {
			if (!IsJournalExist()) return Guid.Empty;
			// Read on every call without caching; an unparseable value gives Guid.Empty.
			Guid result = Guid.Empty;
			ExecuteSync(conn => {
				if (conn == null)
					return;
				var sqlText = "SELECT SyncID FROM Versions";
				using var command = _commandCache.GetCommand(sqlText);
				Guid.TryParse(command.Object.ExecuteScalar() as string, out result);
			});
			return result;
		}
	}

	public long InternalVersion {
		get {
			// Returns -1 without a journal and 0 when no connection is handed out. Otherwise it
			// returns the cached or stored internal number.
			if (!IsJournalExist()) return -1;
			
			long version = 0;
			ExecuteSync(conn => {
				if (conn == null)
					return;
				version = GetInternalVersion();
			});
			return version;
		}
	}

	#endregion // Versions

	#region Journaling

	/// <summary>
	/// return true if the Journal is in progress
	/// </summary>
	/// <returns></returns>
	public bool IsJournalExist() {
		// Once known, the result stays cached in _isJournaling. Without a connection the cache
		// stays null and false is returned.
		if (_isJournaling == null)
			ExecuteSync(conn => {
				if (conn == null)
					return;

				_isJournaling = IsJournalExist(conn);
			});

		return _isJournaling is true;
	}

	public string StartJournaling(Guid syncId, string startVersion = null) {
		return StartJournalingImpl(syncId, startVersion);
	}

	/// <summary>
	/// Uses a new GUID string as the first version when none is given. It then marks the journal as
	/// existing and clears the cloud flag.
	/// </summary>
	private string StartJournalingImpl(Guid syncId, string startVersion = null, bool isAttached = false) {
		string initialVersion = null;
		ExecuteSync(conn => {
			if (conn == null)
				return;

			if (startVersion == null)
				startVersion = GuidToCrossPlatformString(Guid.NewGuid());
			initialVersion = StartJournaling(conn, syncId, startVersion, false, isAttached);
			_isJournaling = true;
			HasCloudChanges = false;
		});
		return initialVersion;
	}
	
	public string AttachToJournal(Guid syncId, string startVersion = null) {
		return StartJournalingImpl(syncId, startVersion, true);
	}

	/// <summary>
	/// Allowed only while no cloud merge version is set or it equals the empty-GUID string.
	/// Otherwise the ApplicationException is thrown and ExecuteSync wraps it.
	/// </summary>
	public void SetInitialMergedToCloudVersion(string initialMergedToCloudVersion) {
		ExecuteSync(conn => {
			if (conn == null)
				return;
			WriteToLog("SqLiteJournalProvider: SetInitialMergedToCloudVersion set initialMergedToCloudVersion-" + initialMergedToCloudVersion);
			string versionMergedToCloud = VersionMergedToCloud;

			if (String.IsNullOrWhiteSpace(versionMergedToCloud) ||
			    versionMergedToCloud == new Guid().ToString()) {
				VersionMergedToCloud = initialMergedToCloudVersion;
				return;
			}
			throw new ApplicationException("Merged to cloud version version already has been set");
		});
	}

	/// <summary>
	/// When TreeVault is not journaling, the whole journal is dropped. While TreeVault still
	/// journals, only the cloud sync id and merged-to-cloud version are cleared and the journal
	/// stays. In both cases the cloud flag and the cached cloud sync id are reset.
	/// </summary>
	public void FinishJournaling() {
		WriteToLog("SqLiteJournalProvider: FinishJournaling START");

		if (!((ITreeVaultJournalExtension)this).IsJournaling) {
			ExecuteSync(conn => {
				if (conn == null)
					return;
				FinishJournaling(conn);
				_isJournaling = false;
			});
		} else if (IsJournalExist()) {
			ExecuteSync(conn => {
				if (conn == null)
					return;
				UpdateCloudVersion();
			});
		}

		HasCloudChanges = false;
		_cloudSyncId = null;

		WriteToLog("SqLiteJournalProvider: FinishJournaling FINISH");
	}

	#endregion // Journaling

	#region Adding New Operation

	/// <summary>
	/// Adds to the current version and does nothing without a journal; values are serialized with
	/// the table's converter.
	/// </summary>
	public void AddOperation(string tableName, OperationType operationType, long objectId,
		IDictionary<string, object> values) {
		if (!IsJournalExist()) return;
		ExecuteSync(conn => {
			if (conn == null) {
				return;
			}
			AddOperation(tableName, operationType, objectId, values, conn);
		});
	}

	/// <summary>
	/// Same as AddOperation, but the values are stored as plain JSON without the table converter.
	/// </summary>
	public void AddOperationWithRawValues(string tableName, OperationType operationType, long objectId
		, IDictionary<string, object> values) {
		if (!IsJournalExist()) return;
		ExecuteSync(conn => {
			if (conn == null) {
				return;
			}
			AddOperation(tableName, operationType, objectId, values, conn, true);
		});
	}

	private void AddOperation(string tableName, OperationType operationType, long objectId,
		IDictionary<string, object> values, SQLiteConnection connection, bool isTheValuesRaw = false) {
		var versions = GetInternalAndCurrentJournalVersions();
		AddOperation(tableName, operationType, objectId, values, connection, versions.journalVersion,
			versions.internalVersion, isTheValuesRaw);
	}

	/// <summary>
	/// Null values are allowed only for Delete and Drop. Setting rows marked to be ignored are
	/// skipped before anything is written. Once an operation is handled, HasCurrentVersionChanges
	/// is set, which in turn raises the cloud and TreeVault flags.
	/// </summary>
	private void AddOperation(string tableName, OperationType operationType, long objectId,
		IDictionary<string, object> values, SQLiteConnection conn, string recordJournalVersion,
		long internalVersion, bool isTheValuesRaw = false) {
		if (tableName == null)
			throw new ArgumentNullException(nameof(tableName));
		if (values == null && operationType != OperationType.Delete && operationType != OperationType.Drop)
			throw new ArgumentNullException(nameof(values));

		if (ShouldSkipValuesForTable(tableName, objectId, values))
			return;

		switch (operationType) {
			case OperationType.Insert:
			case OperationType.Update:
			case OperationType.Delete:
				ApplyAddRecordLevelOperation(tableName, operationType, objectId, recordJournalVersion, internalVersion,
					values, conn, isTheValuesRaw);
				break;
			case OperationType.Create:
			case OperationType.Drop:
				ApplyAddTableLevelOperation(operationType, tableName, recordJournalVersion, internalVersion, values, conn);
				break;
			default:
				throw new ArgumentException(nameof(operationType));
		}

		HasCurrentVersionChanges = true;
	}

	/// <summary>
	/// Only tables listed in _tablesForIgnoreCheck are checked. Each id's Name is read once and the
	/// decision cached in Item1 (skip) or Item2 (keep). A row with no Name is cached in neither
	/// set, so it is queried again next time. Example: Setting id 12 with an ignorable Name is
	/// skipped now and on later calls without a query.
	/// </summary>
	private bool ShouldSkipValuesForTable(string tableName, long objectId, IDictionary<string, object> values) {
		if (!_tablesForIgnoreCheck.TryGetValue(tableName.ToLowerInvariant(), out var checkedIds))
			return false;
		if (checkedIds.Item1.Contains(objectId))
			return true;
		if (checkedIds.Item2.Contains(objectId))
			return false;

		using var command = _commandCache.GetCommand($"SELECT Name FROM {tableName} WHERE ID={objectId}");
		var name = ExecuteScalar(command.Object, string.Empty);
		if (!string.IsNullOrEmpty(name)) {
			if (global::FTM.Shared.Utils.IsSettingShouldBeIgnoredInJournal(name)) {
				checkedIds.Item1.Add(objectId);
				return true;
			}
			checkedIds.Item2.Add(objectId);
		}
		return false;
	}

	#endregion // Adding New Operation

	#region TablesWithUidStrings

	public IEnumerable<string> TablesWithUidStrings => GetSupportedTableList();

	#endregion // TablesWithUidStrings

	#region IsTableSupported

	/// <summary>
	/// Matches the common, sync and cloud dynamic lists case-insensitively; the dynamic filter
	/// table must match its name exactly.
	/// </summary>
	public bool IsTableSupported(string tableName)
	{
		string lowcaseTableName = tableName.ToLower();
		return (CommonTablesWithUidStrings.Union(SyncTablesWithIdStrings)
					.Union(CloudSpecificDynamicJournaledTables)
					.FirstOrDefault(x => x.ToLower() == lowcaseTableName) != null) ||
				IsPersonGroupTableSupported(tableName);
    }

	private bool IsPersonGroupTableSupported(string tableName)
	{
        return (tableName == SqLiteDynamicFilterIdProvider.sTableName);
    }

	#endregion // IsTableSupported

	#region SupportedTableList

	/// <summary>
	/// Returns null when no connection is handed out.
	/// </summary>
	private IEnumerable<string> GetSupportedTableList()
	{
		List<string> res = null;
		this.ExecuteSync(
		(conn) => {
			if (conn == null) {
				return;
			}
			res = EnumerateTableList(conn).Where(IsTableSupported).ToList();
		});
		return res;
	}

	#endregion // SupportedTableList

	#region IsNumberedPersonGroup

	private bool IsNumberedPersonGroup(string tableName) => Regex.IsMatch(tableName, @"^ResultSet_\d+$");

	#endregion // IsNumberedPersonGroup

	#region IsJournaling

	/// <summary>
	/// True only when a journal exists and the cloud sync id is not empty.
	/// </summary>
	public bool IsJournaling
	{
		get
		{
			if (this.IsJournalExist()) {
				var nullGuid = Guid.Empty;
				return !nullGuid.Equals(this.SyncId);
            }
			return false;
		}
	}

	#endregion // IsJournaling

	#region CheckJournalExist

    /// <summary>
    /// Check if Journaling table exist. If the file is empty and does not contain any
    /// we cannot say if the Journal exist as it does not have any table.
    /// </summary>
    /// <returns><c>True</c> if Journal exist</returns>

    private static bool IsJournalExist(SQLiteConnection conn)
	{
		// Requires both tables and exactly one Versions row; an empty or multi-row Versions table
		// counts as no journal.
		return SQLiteConnectionExtensions.IsTableExist(conn, JournalTableName, false) && SQLiteConnectionExtensions.IsTableExist(conn, VersionsTableName, false) && SQLiteConnectionExtensions.GetRecordsCount(conn, VersionsTableName) == 1;
    }

	#endregion // CheckJournalExist

	#region StartJournaling

	/// <summary>
	/// Sets the UID for Versions table. Starts the journaling.
	/// </summary>
	/// <param name="syncId">id to set to the Versions table</param>
	/// <param name="startVersion"></param>
	/// <returns></returns>
	private string StartJournaling(SQLiteConnection conn, Guid syncId, string startVersion
		, bool isTreeVault = false, bool isAttached = false) {
		if (startVersion == null)
			throw new ArgumentNullException("startVersion");
		var initialVersion = sGuidEmpty;
		// With a journal already in place, it returns the current version, stores the target's
		// sync id with its merged version cleared, and starts a new version, keeping earlier
		// records. Otherwise it drops any leftover journal unless attaching, and creates the
		// tables and a Versions row. PersonPrivacy is then created and filled, or only given
		// triggers when attaching, and the empty-GUID string is returned. Everything commits as
		// one transaction.
		using (var transaction = conn.BeginTransaction()) {
			//if the flag of the journail was set
			if (IsJournalExist(conn)) {
				initialVersion = CurrentJournalVersion;
				if (!isTreeVault) {
					UpdateCloudVersion(syncId);
				} else {
					UpdateTreeVaultVersion(conn, syncId);
				}
				StartNewJournalVersion(conn, startVersion);
			}
			else {
				if(!isAttached)
					FinishJournaling(conn);
				CreateJournal(conn);

				if (!isTreeVault) {
					FillDefaultVersion(conn, startVersion, cloudSyncId: syncId);
				} else {
					FillDefaultVersion(conn, startVersion, treeVaultSyncId: syncId);
				}
				if (!isAttached)
					SQLitePersonPrivacyProvider.CreateAndFillTable(conn);
				else
					SQLitePersonPrivacyProvider.CreateTriggers(conn);
				
				CreateTrackingTempTriggers(conn);
				SQLiteCloudMediaProvider.CreateTable(conn);
			}
			transaction.Commit();
			RebuildDatabase(conn);
		}
		return initialVersion;
	}

	#endregion // StartJournaling

	#region FinishJournaling

	/// <summary>
	/// Drops the cloud media table, temp triggers, PersonPrivacy and the journal tables in one
	/// transaction. Any failure rolls back and returns false; on success the current-version flag
	/// is reset.
	/// </summary>
	private bool FinishJournaling(SQLiteConnection conn) {
		using (var transaction = conn.BeginTransaction()) {
			try {
				SQLiteCloudMediaProvider.DropTable(conn);
				DeleteTrackingTempTriggers(conn);
				SQLitePersonPrivacyProvider.DropTableAndTriggers(conn);
				DropJournal(conn);
				transaction.Commit();
			} catch {
				transaction.Rollback();
				return false;
			}

			if (!RebuildDatabase(conn))
				return false;
		}
		HasCurrentVersionChanges = false;
		return true;
	}

	private void ClearStoredMachinenameAndPathFromSettings(SQLiteConnection conn) {

		foreach (var name in SettingTableNamesToNullOnFinishJournal) {
			using (var command = new SQLiteCommand("UPDATE Setting SET StringValue=NULL WHERE Name=@name", conn)) {
				command.Parameters.AddWithValue("name", name);
				command.ExecuteNonQuery();
			}
		}
	}

	#endregion // FinishJournaling

	#region Update current version info in this.Versions table

	/// <summary>
	/// With the default arguments, clears the cloud sync id to NULL and the merged-to-cloud version
	/// to an empty string.
	/// </summary>
	private void UpdateCloudVersion(Guid? cloudSyncId = null, string versionMergedToCloud = "") {
		WriteToLog("SqLiteJournalProvider: UpdateCloudVersion cloudSyncId-" + cloudSyncId + ", versionMergedToCloud-" +
		           versionMergedToCloud);
		const string sqlText = "UPDATE Versions SET CloudSyncID = @cloudSyncID, VersionMergedToCloud = @versionMergedToCloud";
		using var command = _commandCache.GetCommand(sqlText);
		command.Object.Parameters.AddWithValue("cloudSyncID", GuidToCrossPlatformString(cloudSyncId));
		command.Object.Parameters.AddWithValue("versionMergedToCloud", versionMergedToCloud);
		command.Object.ExecuteNonQuery();
	}

	#endregion // Update current version info in this.Versions table

	#region RebuildDatabase

	private bool RebuildDatabase(SQLiteConnection conn) {
		return true;//#496681
	}

	#endregion // RebuildDatabase

	#region GetInternalVersion

	/// <summary>
	/// Cached after the first read, and an empty Versions table yields 1. Must run inside an
	/// Execute call.
	/// </summary>
	private long GetInternalVersion()
	{
		if (_internalVersion is null) {
			const string sqlText = @"SELECT InternalVersion FROM Versions";
			using var command = _commandCache.GetCommand(sqlText);
			_internalVersion = ExecuteScalarValue(command.Object, 1L);
		}
		return _internalVersion.Value;
	}

	#endregion // GetInternalVersion

	#region GetVersionsFromJournal

	private List<string> GetVersionsFromJournal() {
		var list = new List<string>();

		// Distinct version names in the order of their internal numbers.
		const string sqlText = "SELECT DISTINCT Version FROM Journal ORDER BY InternalVersion ASC";
		using var command = _commandCache.GetCommand(sqlText);
		using var reader = command.Object.ExecuteReader();

		while (reader.Read())
			list.Add(reader.GetValue(0).ToString());

		return list;
	}

	#endregion // GetVersionsFromJournal

	#region CreateJournal

	/// <summary>
	/// Creates both tables with case-insensitive text columns. The index on OID, TableName and
	/// Version covers the per-object lookups of the cached commands.
	/// </summary>
	private void CreateJournal(SQLiteConnection conn) {
		using (var command = new SQLiteCommand("CREATE TABLE IF NOT EXISTS [Journal] (Version TEXT COLLATE NOCASE, InternalVersion INTEGER, Time REAL, Type INTEGER, TableName TEXT COLLATE NOCASE, OID INTEGER, ValuesData BLOB)", conn))
			command.ExecuteNonQuery();
		//#496681 
		using (var command = new SQLiteCommand("CREATE TABLE IF NOT EXISTS [Versions] (Version TEXT COLLATE NOCASE, InternalVersion INTEGER, SyncID TEXT COLLATE NOCASE, CloudSyncID TEXT COLLATE NOCASE, TreeVaultSyncID TEXT COLLATE NOCASE, VersionMergedToCloud TEXT COLLATE NOCASE, VersionMergedToTreeVault TEXT COLLATE NOCASE, TreeVaultForkID TEXT COLLATE NOCASE, TreeVaultPendingJobID TEXT COLLATE NOCASE, IsMediaUploadedToTreeVault BIT NOT NULL DEFAULT 0)", conn))
			command.ExecuteNonQuery();
		using (var command = new SQLiteCommand("CREATE INDEX [IX_Journal_VERSION_TBLNAME_ID] ON [Journal] (OID ASC, TableName ASC, Version ASC)", conn))
			command.ExecuteNonQuery();
		_hasCurrentVersionChanges = false;
	}

	#endregion // CreateJournal

	#region DropJournal

	/// <summary>
	/// Drops the index and both tables if present and clears the cached versions under the lock.
	/// </summary>
	private void DropJournal(SQLiteConnection conn) {
		using (var command = new SQLiteCommand("DROP INDEX IF EXISTS [IX_Journal_VERSION_TBLNAME_ID]", conn))
			command.ExecuteNonQuery();
		using (var command = new SQLiteCommand("DROP TABLE IF EXISTS [Journal]", conn))
			command.ExecuteNonQuery();
		using (var command = new SQLiteCommand("DROP TABLE IF EXISTS [Versions]", conn))
			command.ExecuteNonQuery();

		lock (_versionsLockObject) {
			_internalVersion = null;
			_currentVersion = null;
		}
	}

	#endregion // DropJournal

	#region GetInternalVersionByVersion

	/// <summary>
	/// Takes the internal number from any Journal row carrying that version. A version with no rows
	/// yet maps to the current internal number if it is the current version, and to 0 otherwise.
	/// Example: a just-started V5 with no rows returns the cached number, say 5, while an unknown
	/// name returns 0. Needs the thread's command cache.
	/// </summary>
	private long GetInternalVersionByVersion(string version)
	{
		if (version is null)
			throw new ArgumentNullException(nameof(version));

		const string sqlText = @"SELECT InternalVersion FROM Journal WHERE Version=@version LIMIT 1";
		using var command = _commandCache.GetCommand(sqlText);
		command.Object.Parameters.AddWithValue("version", version);

		var ret = IntegralUnboxing.FromDbToNInt64(command.Object.ExecuteScalar());
		if (ret is null) {
			if (version.Equals(GetCurrentJournalVersion()))
				ret = GetInternalVersion();
			else
				ret = 0;
		}
		return ret.Value;
	}

	#endregion // GetInternalVersionByVersion

	#region InsertFullOperation

	/// <summary>
	/// The flags choose the writes. The update flag rewrites the object's rows in place. removeOld
	/// with insertNew first removes all rows for a Delete, or only Update rows otherwise, then
	/// inserts; this runs in a transaction unless this thread disabled internal transactions.
	/// Either flag alone removes all rows or inserts.
	/// </summary>
	private void InsertRecordLevelOperation(long id, OperationType operationType, string tableName, string version,
		long internalVersion, IDictionary<string, object> dicValuesData, bool removeOld, bool insertNew, SQLiteConnection conn, bool update, bool isTheValuesRaw = false) {
		if (update) {
			ExecuteUpdate(id, operationType, tableName, version, internalVersion, dicValuesData, conn, isTheValuesRaw);
		} else {
			if (removeOld && insertNew) {
				SQLiteTransaction trnsc = null;
				try {
					if (!_doNotOpenTransactionForSeveralCommands)
						trnsc = conn.BeginTransaction();
					if (operationType == OperationType.Delete)
						ExecuteRemove(id, version, tableName);
					else
						ExecuteRemoveOnlyWithUpdateOperation(id, version, tableName);
					ExecuteInsert(id, operationType, tableName, version, internalVersion, dicValuesData, isTheValuesRaw);
					trnsc?.Commit();
				}
				finally {
					trnsc?.Dispose();
				}
			}
			else {
				if (removeOld)
					ExecuteRemove(id, version, tableName);
				if (insertNew)
					ExecuteInsert(id, operationType, tableName, version, internalVersion, dicValuesData, isTheValuesRaw);
			}
		}
	}

	#endregion // InsertFullOperation

	#region Analyzing changes to find differences

	/// <summary>
	/// Uses the Journal changes from the Source to create the map of changes
	/// </summary>
	/// <returns>The map dictionary of changes.</returns>
	private IEnumerable<JournalRecord> AnalyzeChanges(
		IEnumerable<JournalRecord> changes) {
		if (changes == null) return new JournalRecord[] { };

		// Groups the records by object and table, ordering each group by Time. An object whose
		// first record is an Insert and last a Delete is dropped entirely, and one whose last
		// record is a Delete keeps only its Delete records. Example: Person 3 with Insert, Update,
		// Delete yields nothing; Person 4 with Update then Delete yields only the Delete.
		var itemsToSkeep = new HashSet<(long Id, string TableName)>();
		var onlyDeletedItems = new HashSet<(long Id, string TableName)>();

		// Materialized because the records are enumerated twice, once for grouping and once for
		// filtering.
		changes = changes.ToList();

		foreach (var items in changes.Where(rec =>
						 rec.OperationType != OperationType.Create ||
						 rec.OperationType != OperationType.Drop)
					 .GroupBy(x => (x.Id, x.TableName))) {
			var lst = items.OrderBy(x => x.Time).ToList();

			if (lst.First().OperationType == OperationType.Insert &&
				lst.Last().OperationType == OperationType.Delete)
				itemsToSkeep.Add(items.Key);
			else
				if (lst.Last().OperationType == OperationType.Delete)
				onlyDeletedItems.Add(items.Key);
		}

		return changes.Where(
			rec => !itemsToSkeep.Where(item => item.Id == rec.Id && item.TableName == rec.TableName).Any() &&
				   (rec.OperationType == OperationType.Delete || !onlyDeletedItems.Where(item => item.Id == rec.Id && item.TableName == rec.TableName).Any()));
	}

	#endregion // Analyzing changes to find differences

	#region Dictionary Merging

	/// <summary>
	/// Keys from baseDictionary win, and valuesForAppend only adds missing keys. Example: {A:1}
	/// with {A:2, B:3} gives {A:1, B:3}.
	/// </summary>
	private Dictionary<string, object> MergeDictionary(IDictionary<string, object> baseDictionary,
		IDictionary<string, object> valuesForAppend)
	{
		var res = new Dictionary<string, object>(baseDictionary);
		foreach (var item in valuesForAppend.Where(item => !res.ContainsKey(item.Key)))
			res.Add(item.Key, item.Value);
		return res;
	}

	#endregion // Dictionary Merging

	#region Helpers

	/// <summary>
	/// Null stays null, so optional GUID columns are written as NULL.
	/// </summary>
	private static string GuidToCrossPlatformString(Guid? uid) {
		if (uid == null)
			return null;
		return GuidCloudSerializer.ToCrossPlatformString(uid.Value);
	}

	private static string[] GetColumnNames(IDataReader reader) {
		var fieldCount = reader.FieldCount;
		var columnNames = new string[fieldCount];
		for (int i = 0; i < fieldCount; i++)
			columnNames[i] = reader.GetName(i);
		return columnNames;
	}

	#endregion // Helpers

	#region GetMaxIDs

	/// <summary>
	/// Stores MAX(Id) for each common table except Deleted, plus each dynamic table that exists; an
	/// empty table stores 0.
	/// </summary>
	public Dictionary<string, long> GetMaxIDs() {

		Dictionary<string, long> result = new Dictionary<string, long>();

		this.ExecuteSync(
			conn => {
				if (conn == null)
					return;

				foreach (string tableName in CommonTablesWithUidStrings.Except(CommonTablesWithoutIdStrings)
					.Concat(DynamicTablesWithUidStrings.Where(tblName => SQLiteHelpers.IsTableExist(conn, tblName, false)))) {
					using (var command = new SQLiteCommand("SELECT MAX(Id) FROM " + tableName, conn)) {
						var res = command.ExecuteScalar();
						if (res == null || System.DBNull.Value.Equals(res)) {
							result[tableName] = 0;
							continue;
						}

						result[tableName] = command.ExecuteScalar().ToInt64();
					}
				}
			});
		return result;
	}

	#endregion // GetMaxIDs

	#region GetTotalRecordCount

	/// <summary>
	/// Sums the row counts of the listed tables that exist. The dynamic filter table adds only rows
	/// whose filter has non-empty Colors.
	/// </summary>
	public long GetTotalRecordCount() {

		long result = 0;

		this.ExecuteSync(conn => {
			if (conn == null)
				return;

			var allTables = new HashSet<string>(this.EnumerateTableList(conn));

			foreach (string tableName in CommonTablesWithUidStrings.Concat(SyncTablesWithIdStrings).Concat(CloudSpecificDynamicJournaledTables)) {
				if (allTables.Contains(tableName))
					using (var command = new SQLiteCommand("SELECT count() FROM " + tableName, conn)) {
						var val = command.ExecuteScalar();
						if (val != null && !System.DBNull.Value.Equals(val))
							result += command.ExecuteScalar().ToInt64();
					}
			}

			if (allTables.Contains(SqLiteDynamicFilterIdProvider.sTableName)) {
				using (var command = new SQLiteCommand("SELECT count() FROM " + SqLiteDynamicFilterIdProvider.sTableName + " WHERE DynamicFilterID IN (SELECT ID FROM DynamicFilter WHERE Colors IS NOT NULL AND length(Colors) > 0)", conn)) {
					var val = command.ExecuteScalar();
					if (val != null && !System.DBNull.Value.Equals(val))
						result += command.ExecuteScalar().ToInt64();
				}
			}
		});

		return result;
	}

	#endregion // GetTotalRecordCount

	#region RestoreJournal

	public bool RestoreJournal(Guid syncId, string startVersion = null) {
		return false;
	}

	#endregion // RestoreJournal

	#region CopyChangesFromDBTrackedChanges

	public void CopyChangesFromDBTrackedChanges() {
		this.ExecuteSync(conn => {
			if (conn == null)
				return;
			using (SQLiteCommand command = new SQLiteCommand(conn)) {
				// Copies every Compact_Changes row into Journal under the current version and
				// internal number, all with one timestamp. The positional parameters bind in the
				// order version, internal number, time.
				command.CommandText = "INSERT INTO Journal (Version, InternalVersion, Time, Type, TableName, OID, ValuesData) " +
										  "SELECT ? as Version, ? as InternalVersion, ? as Time, OperationType as Type, TableName, ID, ValuesData " +
										  "FROM Compact_Changes";
				var versions = GetInternalAndCurrentJournalVersions();
				var iv = versions.internalVersion;
				var jv = versions.journalVersion;
				var time = SQLiteDateTimeConverter.ToUnixEpochPreciseTime(DateTime.UtcNow);
				command.Parameters.Add(new SQLiteParameter() { Value = jv });
				command.Parameters.Add(new SQLiteParameter() { Value = iv });
				command.Parameters.Add(new SQLiteParameter() { Value = time });
				command.ExecuteNonQuery();
			}
		});
	}

	#endregion // CopyChangesFromDBTrackedChanges

	#region ITreeVaultJournal Implementation

	#region ITreeVaultJournal.SyncId

	Guid ITreeVaultJournalExtension.SyncId
	{
		get
		{
			if (!IsJournalExist()) return Guid.Empty;
			// Read once into _treeVaultSyncId; an empty or unparseable value caches Guid.Empty.
			if (_treeVaultSyncId == null) {
				ExecuteSync(conn => {
					if (conn == null) {
						return;
					}
					var sqlText = "SELECT TreeVaultSyncID FROM Versions";
					using var command = _commandCache.GetCommand(sqlText);
					var result = command.Object.ExecuteScalar();
					var guid = Guid.Empty;
					Guid.TryParse(result as string, out guid);
					_treeVaultSyncId = guid;
				});
			}
			return _treeVaultSyncId.Value;
		}
	}

	#endregion // ITreeVaultJournal.SyncId

	#region ITreeVaultJournal.ForkId

	string ITreeVaultJournalExtension.ForkId
	{
		get
		{
			if (!IsJournalExist()) return null;
			string version = null;
			ExecuteSync(conn => {
				if (conn == null)
					return;

				const string sqlText = "SELECT TreeVaultForkID FROM Versions";
				using var command = _commandCache.GetCommand(sqlText);

				version = ExecuteScalar<string>(command.Object, null);
			});
			// An empty stored value reads as null, and setting null stores an empty string.
			return String.IsNullOrEmpty(version) ? null : version;
		}
		set
		{
			ExecuteSync(conn => {
				if (conn == null)
					return;

				if (!IsJournalExist()) return;

				WriteToLog("SqLiteJournalProvider: ITreeVaultJournalExtension.ForkId  set TreeVaultForkID-" + value);

				var sqlText = "UPDATE Versions SET TreeVaultForkID=@cloudversion";
				using var command = new SQLiteCommand(sqlText, conn);
				command.Parameters.AddWithValue("cloudversion", value ?? string.Empty);
				command.ExecuteNonQuery();
			});
		}
	}

	#endregion // ITreeVaultJournal.ForkId

	#region ITreeVaultJournal.CurrentJournalVersion

	string ITreeVaultJournalExtension.CurrentJournalVersion => CurrentJournalVersion;

	#endregion // ITreeVaultJournal.CurrentJournalVersion

	#region ITreeVaultJournal.VersionMergedToTreeVault

	string ITreeVaultJournalExtension.VersionMergedToTreeVault {
		get {
			if (!IsJournalExist()) return null;
			string version = null;
			ExecuteSync(conn => {
				if (conn == null)
					return;

				const string sqlText = "SELECT VersionMergedToTreeVault FROM Versions";
				using var command = _commandCache.GetCommand(sqlText);

				version = ExecuteScalar<string>(command.Object, null);
			});
			return String.IsNullOrEmpty(version) ? null : version;
		}
		set {
			if (!IsJournalExist()) return;
			
			ExecuteSync(conn => {
				if (conn == null)
					return;
				
				WriteToLog("SqLiteJournalProvider: ITreeVaultJournalExtension.VersionMergedToTreeVault  set VersionMergedToTreeVault-" + value);

				var sqlText = "UPDATE Versions SET VersionMergedToTreeVault=@cloudversion";
				using var command = new SQLiteCommand(sqlText, conn);
				command.Parameters.AddWithValue("cloudversion", value ?? string.Empty);
				command.ExecuteNonQuery();
			});
			// Like the cloud setter, this copies the current-version flag into the TreeVault flag
			// and starts the purge of records merged to both targets without waiting for it.
			HasTreeVaultChanges = HasCurrentVersionChanges;
			CleanUploadedRecordsAsync();
		}
	}

	#endregion // ITreeVaultJournal.VersionMergedToTreeVault
	#region ITreeVaultJournal.PendingJobId
	string ITreeVaultJournalExtension.PendingJobId
	{
		get
		{
			if (!IsJournalExist())
				return null;
			// Reads the column once and caches it. The setter updates the cache before writing,
			// and ResetPendingJobId marks the cache stale when it cleared a row. An empty value
			// reads as null.
			if (!_treeVaultPendingJobIdIsActual) {
				string version = null;
				ExecuteSync(conn => {
					if (conn == null) {
						return;
					}
					const string sqlText = "SELECT TreeVaultPendingJobID FROM Versions";
					using var command = _commandCache.GetCommand(sqlText);

					version = ExecuteScalar<string>(command.Object, null);
				});
				_treeVaultPendingJobIdIsActual = true;
				_cachedTreeVaultPendingJobId = version;
			}
			return String.IsNullOrEmpty(_cachedTreeVaultPendingJobId) ? null : _cachedTreeVaultPendingJobId;
		}
		set
		{
			if (!IsJournalExist())
				return;
			_cachedTreeVaultPendingJobId = value;
			_treeVaultPendingJobIdIsActual = true;
			ExecuteSync(conn => {
				if (conn == null)
					return;
				WriteToLog("SqLiteJournalProvider: ITreeVaultJournalExtension.PendingJobId  set TreeVaultPendingJobID-" + value);

				var sqlText = "UPDATE Versions SET TreeVaultPendingJobID=@pendingJobId";
				using var command = new SQLiteCommand(sqlText, conn);
				command.Parameters.AddWithValue("pendingJobId", value ?? string.Empty);
				command.ExecuteNonQuery();
			});
		}
	}

	/// <summary>
	/// Clears the stored job id only if it equals jobIdToReset. When a row changed, the cache is
	/// marked stale so the next read fetches it.
	/// </summary>
	void ITreeVaultJournalExtension.ResetPendingJobId(string jobIdToReset) {
		if (!IsJournalExist())
			return;
		ExecuteSync(conn => {
			if (conn == null)
				return;
			WriteToLog("SqLiteJournalProvider: ITreeVaultJournalExtension.ResetPendingJobId  jobIdToReset-" + jobIdToReset);
			var sqlText = "UPDATE Versions SET TreeVaultPendingJobID='' where TreeVaultPendingJobID=@pendingJobId";
			using var command = new SQLiteCommand(sqlText, conn);
			command.Parameters.AddWithValue("pendingJobId", jobIdToReset ?? string.Empty);
			var cntUpdated = command.ExecuteNonQuery();
			WriteToLog($"SqLiteJournalProvider: ITreeVaultJournalExtension.ResetPendingJobId  cntUpdated-{cntUpdated}");
			_treeVaultPendingJobIdIsActual = cntUpdated == 0;
		});

	}
	#endregion // ITreeVaultJournal.PendingJobId
	#region ITreeVaultJournal.IsJournaling

	/// <summary>
	/// True only when a journal exists and the TreeVault sync id is not empty.
	/// </summary>
	bool ITreeVaultJournalExtension.IsJournaling
	{
		get
		{
			var th = (ITreeVaultJournalExtension)this;
			if (this.IsJournalExist()) {
				var nullGuid = Guid.Empty;
				return !nullGuid.Equals(th.SyncId);
            }
			return false;
		}
	}

	#endregion // ITreeVaultJournal.IsJournaling

	#region ITreeVaultJournal.StartJournaling

	string ITreeVaultJournalExtension.StartJournaling(Guid syncId, string startVersion) {
		return TVStartJournaling(syncId, startVersion);
	}

	string ITreeVaultJournalExtension.AttachToJournal(Guid syncId, string startVersion) {
		return TVStartJournaling(syncId, startVersion, true);
	}

	/// <summary>
	/// Same as StartJournalingImpl, but stores the id as the TreeVault sync id and clears the
	/// TreeVault flag.
	/// </summary>
	private string TVStartJournaling(Guid syncId, string startVersion, bool isAttached = false) {
		string initialVersion = null;
		ExecuteSync(conn => {
			if (conn == null)
				return;

			if (startVersion == null)
				startVersion = GuidToCrossPlatformString(Guid.NewGuid());
			initialVersion = StartJournaling(conn, syncId, startVersion, true, isAttached);
			_isJournaling = true;
			HasTreeVaultChanges = false;
		});
		return initialVersion;
	}

	#endregion // ITreeVaultJournal.StartJournaling

	#region ITreeVaultJournal.SetInitialMergedToTreeVaultVersion

	/// <summary>
	/// Allowed only while no TreeVault merge version is set or it equals the empty-GUID string;
	/// otherwise the exception is wrapped by ExecuteSync.
	/// </summary>
	void ITreeVaultJournalExtension.SetInitialMergedToTreeVaultVersion(string initialMergedToCloudVersion) {
		ExecuteSync(conn => {
			if (conn == null)
				return;
			WriteToLog("SqLiteJournalProvider: SetInitialMergedToTreeVaultVersion  initialMergedToCloudVersion-" + initialMergedToCloudVersion);
			var th = (ITreeVaultJournalExtension)this;
			string versionMergedToCloud = th.VersionMergedToTreeVault;
			if (String.IsNullOrWhiteSpace(versionMergedToCloud) ||
			    versionMergedToCloud == new Guid().ToString()) {
				th.VersionMergedToTreeVault = initialMergedToCloudVersion;
				return;
			}
			throw new ApplicationException("Merged to TreeVault version version already has been set");
		});
	}

	/// <summary>
	/// Same rule, applied to the fork id.
	/// </summary>
	void ITreeVaultJournalExtension.SetInitialMergedToTreeVaultForkId(string forkId) {
		ExecuteSync(conn => {
			if (conn == null)
				return;
			WriteToLog("SqLiteJournalProvider: SetInitialMergedToTreeVaultForkId  forkId-" + forkId);
			var th = (ITreeVaultJournalExtension)this;
			string curForkId = th.ForkId;
			if (String.IsNullOrWhiteSpace(curForkId) ||
				curForkId == new Guid().ToString()) {
				th.ForkId = forkId;
				return;
			}
			throw new ApplicationException("TreeVault fork id has already been set");
		});
	}

	#endregion // ITreeVaultJournal.SetInitialMergedToTreeVaultVersion

	#region ITreeVaultJournal.FinishJournaling

	/// <summary>
	/// When cloud sync is not active, the whole journal is dropped. Otherwise only the TreeVault
	/// sync id, merged version and pending job are cleared. In both cases the TreeVault flag and
	/// the cached TreeVault sync id are reset.
	/// </summary>
	void ITreeVaultJournalExtension.FinishJournaling() {

		WriteToLog("SqLiteJournalProvider: FinishJournaling  START");

		var th = (ITreeVaultJournalExtension)this;

		if (!IsJournaling) {
			ExecuteSync(conn => {
				if (conn == null)
					return;
				FinishJournaling(conn);
				_isJournaling = false;
			});
		} else if (IsJournalExist()) {
			ExecuteSync(conn => {
				if (conn == null)
					return;
				UpdateTreeVaultVersion(conn);
				th.PendingJobId = null;
			});
		}

		HasTreeVaultChanges = false;
		_treeVaultSyncId = null;

		WriteToLog("SqLiteJournalProvider: FinishJournaling  FINISH");
	}

	#endregion // ITreeVaultJournal.FinishJournaling

	#region ITreeVaultJournal.GetJournalItemsFromVersion

	List<JournalRecord> ITreeVaultJournalExtension.ChangesItemsFromVersion(string version,
		bool includeVersionChanges) {
		return GetChangeRecordsFromVersion(ExecuteSync, version, null, includeVersionChanges);
	}

	#endregion // ITreeVaultJournal.GetJournalItemsFromVersion

	#region ITreeVaultJournal.RestoreJournaling

	/// <summary>
	/// Works only while TreeVault is journaling. It rewrites the Versions row with the current
	/// values plus the given TreeVault sync id, merged version and fork id, and the pending job
	/// column is not carried over. Any failure leaves success false.
	/// </summary>
	bool ITreeVaultJournalExtension.RestoreJournaling(Guid syncId, string initialMergedToTreeVaultVersion,
		string forkId) {

		WriteToLog("SqLiteJournalProvider: RestoreJournaling initialMergedToTreeVaultVersion-" + initialMergedToTreeVaultVersion + "  forkId-" + forkId);
		if (!((ITreeVaultJournalExtension)this).IsJournaling)
			return false;
		var success = false;

		ExecuteSync(conn => {
			if (conn == null)
				return;

			using (var transaction = conn.BeginTransaction()) {
				{
					try {
						FillDefaultVersion(conn, CurrentJournalVersion, InternalVersion, PeerToPeerSyncId, SyncId,
							syncId, VersionMergedToCloud, initialMergedToTreeVaultVersion,
							forkId);
						transaction.Commit();
						success = true;
						_isJournaling = true;
						_treeVaultSyncId = null;
						_treeVaultPendingJobIdIsActual = false;
					}
					catch (Exception) {
					}
				}
			}
		});
		WriteToLog($"SqLiteJournalProvider: RestoreJournaling FINISH success-{success}");
		return success;
	}

	#endregion // ITreeVaultJournal.RestoreJournaling

	#region UpdateTreeVaultVersion

	/// <summary>
	/// With the default arguments, clears the TreeVault sync id to NULL and its merged version to
	/// an empty string.
	/// </summary>
	private void UpdateTreeVaultVersion(SQLiteConnection conn, Guid? treeVaultSyncId = null, string versionMergedToTreeVault = "") {
		WriteToLog("SqLiteJournalProvider: UpdateTreeVaultVersion treeVaultSyncId-" + treeVaultSyncId + ",  versionMergedToTreeVault-" + versionMergedToTreeVault);
		using (var command = new SQLiteCommand(conn)) {
			command.CommandText = "UPDATE Versions SET TreeVaultSyncID = ?, VersionMergedToTreeVault = ?";
			command.Parameters.Add(new SQLiteParameter() { Value = GuidToCrossPlatformString(treeVaultSyncId) });
			command.Parameters.Add(new SQLiteParameter() { Value = versionMergedToTreeVault });
			command.ExecuteNonQuery();
		}


	}

	#endregion // UpdateTreeVaultVersion

	#region ITreeVaultJournal.IsMediaUploadedToTreeVault

	bool ITreeVaultJournalExtension.IsMediaUploadedToTreeVault {
		get {
			// False without a journal or connection.
			if (!IsJournalExist()) return false;
			bool value = false;
			ExecuteSync(conn => {
				if (conn == null)
					return;

				const string sqlText = "SELECT IsMediaUploadedToTreeVault FROM Versions";
				using var command = _commandCache.GetCommand(sqlText);

				value = ExecuteScalarValue(command.Object, false);
			});
			return value;
		}
		set {
			if (!IsJournalExist()) return;

			ExecuteSync(conn => {
				if (conn == null)
					return;

				WriteToLog($"SqLiteJournalProvider: ITreeVaultJournalExtension.IsMediaUploadedToTreeVault set value-{value}");
				
				const string sqlText = "UPDATE Versions SET IsMediaUploadedToTreeVault=@isMediaUploadedToTreeVault";
				using var command = _commandCache.GetCommand(sqlText);
				command.Object.Parameters.AddWithValue("isMediaUploadedToTreeVault", value);
				command.Object.ExecuteNonQuery();
			});
		}
	}

	#endregion // ITreeVaultJournal.IsMediaUploadedToTreeVault

	#endregion

	public void CollapseLastEmptyVersions() {
	}

	/// <summary>
	/// Runs on the journal queue and returns the name used, which is a new GUID string when none is
	/// given.
	/// </summary>
	public string StartNewJournalVersion(string nextCurrentVersion = null) {

		this.ExecuteSyncOnJournalQueue(conn => {
			if (conn == null)
				return;

			WriteToLog("SqLiteJournalProvider: StartNewJournalVersion  nextCurrentVersion-" + nextCurrentVersion);

			if (nextCurrentVersion == null)
				nextCurrentVersion = GuidToCrossPlatformString(Guid.NewGuid());
			StartNewJournalVersion(conn, nextCurrentVersion);
		});

		return nextCurrentVersion;
	}

	/// <summary>
	/// Falls back to the main queue when no separate journal queue was given, or while
	/// DisableUsingParallelAccessingToJournalTable is in effect.
	/// </summary>
	private IDatabaseQueue JournalQueue
	{
		get
		{
			return _journalDatabaseQueue ?? _databaseQueue;
		}
	}

	#region ISQLDisposable Implementation

	#region Constructor / Destructor with Dispose methods

	/// <summary>
	/// Unsubscribes from the queue, disposes the cached commands and reader, and releases the
	/// private cache reference; temp triggers are not touched here.
	/// </summary>
	public void Dispose(SQLiteConnection conn) {
		UnsubscribeDatabaseQueueConnectionEvents();
        DisposeCommands();

        if (_privateCommandCache != null)
        {
            _privateCommandCache.ReleaseRef();
            _privateCommandCache = null;
        }
        
    }

	#endregion // Constructor / Destructor with Dispose methods

	#endregion // ISQLDisposable Implementation

	#region IDisposable Implementation

	#region Dispose(bool)

	/// <summary>
	/// Runs once. On the main queue it drops the temp triggers before releasing commands and cache.
	/// Without a connection nothing is released, yet the instance still counts as disposed.
	/// </summary>
	protected virtual void Dispose(bool disposing) {
		if (!_disposedValue) {
			if (disposing) {
				ExecuteSync(conn => {
					if (conn is null)
						return;

					DeleteTrackingTempTriggers(conn);
					Dispose(conn);
				});
			}

			_disposedValue = true;
		}
	}

	#endregion // Dispose(bool)

	#region IDisposable. Dispose()

	public void Dispose() {
        // Не изменяйте этот код. Разместите код очистки выше, в методе Dispose(bool disposing).
        Dispose(true);
    }

	#endregion // IDisposable. Dispose()

	#endregion // IDisposable Implementation

	#region Commands

	/// <summary>
	/// Disposes only the commands that were created and nulls each field. InitializeCommands must
	/// run before any Execute* command method is used again.
	/// </summary>
	private void DisposeCommands()
	{
		DisposeCommand(_insertCommand);
		_insertCommand = null;
		DisposeCommand(_updateCommand);
		_updateCommand = null;
		DisposeCommand(_selectCommand);
		_selectCommand = null;
		DisposeCommand(_removeCommand);
		_removeCommand = null;
		DisposeCommand(_removeCommandOnlyWithUpdateOperation);
		_removeCommandOnlyWithUpdateOperation = null;
		_partiallyRecordInfoReader?.Dispose();
		_partiallyRecordInfoReader = null;
	}

	private static void DisposeCommand(Lazy<SQLiteCommand> command)
	{
		if (command?.IsValueCreated != true)
			return;

		command.Value.Dispose();
	}

	#endregion // Commands

	#region JournalPartiallyRecordInfoReader class

	/// <summary>
	/// Reads the first or last Journal row of one object in one version. It keeps a single reader
	/// open from ReadFirstRecord or ReadLastRecord until FinishReading. Callers read the type and
	/// values from that row and must call FinishReading, even after an exception.
	/// </summary>
	private class JournalPartiallyRecordInfoReader : IDisposable {
		private SQLiteCommand _selectLastOperationTypeAndValuesCommand;
		private SQLiteCommand _selectFistOperationTypeAndValuesCommand;
		private SQLiteDataReader _reader;
		private Func<string, string, Dictionary<string, object>> _deserializerFunc;

		public JournalPartiallyRecordInfoReader(SQLiteConnection conn,
			Func<string, string, Dictionary<string, object>> deserializerFunc) {
			const string sqlText = @"SELECT Type, TableName, ValuesData FROM Journal WHERE " +
			                       "Version=@version AND TableName=@tableName AND OID=@id ORDER BY RowId DESC LIMIT 1";
			_selectLastOperationTypeAndValuesCommand = new SQLiteCommand(sqlText, conn);
			_selectLastOperationTypeAndValuesCommand.Parameters.Add("id", DbType.Int64);
			_selectLastOperationTypeAndValuesCommand.Parameters.Add("version", DbType.String);
			_selectLastOperationTypeAndValuesCommand.Parameters.Add("tableName", DbType.String);
			const string sqlText2 = @"SELECT Type, TableName, ValuesData FROM Journal WHERE " +
			                        "Version=@version AND TableName=@tableName AND OID=@id ORDER BY RowId ASC LIMIT 1";
			_selectFistOperationTypeAndValuesCommand = new SQLiteCommand(sqlText2, conn);
			_selectFistOperationTypeAndValuesCommand.Parameters.Add("id", DbType.Int64);
			_selectFistOperationTypeAndValuesCommand.Parameters.Add("version", DbType.String);
			_selectFistOperationTypeAndValuesCommand.Parameters.Add("tableName", DbType.String);
			_deserializerFunc = deserializerFunc;

		}

		/// <summary>
		/// Takes the latest row by RowId. With no row it returns false and the reader is already
		/// closed; on true the reader stays on that row.
		/// </summary>
		public bool ReadLastRecord(long id, string version, string tableName) {
			if (_reader != null)
				throw new InvalidOperationException("Previous 'read' operation must be finished");
			_selectLastOperationTypeAndValuesCommand.Parameters["id"].Value = id;
			_selectLastOperationTypeAndValuesCommand.Parameters["version"].Value = version;
			_selectLastOperationTypeAndValuesCommand.Parameters["tableName"].Value = tableName;

			_reader = _selectLastOperationTypeAndValuesCommand.ExecuteReader(CommandBehavior.SingleRow);
			var result = _reader.Read();
			if (!result)
				FinishReading();
			return result;
		}

		/// <summary>
		/// Takes the earliest row by RowId, under the same rules as ReadLastRecord.
		/// </summary>
		public bool ReadFirstRecord(long id, string version, string tableName) {
			if (_reader != null)
				throw new InvalidOperationException("Previous 'read' operation must be finished");
			_selectFistOperationTypeAndValuesCommand.Parameters["id"].Value = id;
			_selectFistOperationTypeAndValuesCommand.Parameters["version"].Value = version;
			_selectFistOperationTypeAndValuesCommand.Parameters["tableName"].Value = tableName;

			_reader = _selectFistOperationTypeAndValuesCommand.ExecuteReader(CommandBehavior.SingleRow);
			var result = _reader.Read();
			if (!result)
				FinishReading();
			return result;
		}

		public OperationType GetOperationType() {
			if (_reader is null)
				throw new ArgumentNullException(nameof(_reader));
			return (OperationType)_reader.GetInt32(0);
		}

		/// <summary>
		/// An empty or NULL ValuesData gives an empty dictionary; otherwise the JSON is
		/// deserialized with the row's table name.
		/// </summary>
		public Dictionary<string, object> GetValuesData() {
			if (_reader == null)
				throw new ArgumentNullException(nameof(_reader));
			var jsonValuesData = _reader.IsDBNull(2) ? String.Empty : _reader.GetString(2);
			Dictionary<string, object> result = null;
			if (!string.IsNullOrWhiteSpace(jsonValuesData)) {
				var tableName = _reader.GetString(1);
				result = _deserializerFunc(tableName, jsonValuesData);
			} else
				result = new Dictionary<string, object>();
			return result;
		}

		public void FinishReading() {
			_reader?.Close();
			_reader = null;
		}

		#region IDisposable Support
		private bool disposedValue = false; // Для определения избыточных вызовов

		protected virtual void Dispose(bool disposing) {
			if (!disposedValue) {
				if (disposing) {
					_selectLastOperationTypeAndValuesCommand?.Dispose();
					_selectLastOperationTypeAndValuesCommand = null;
					_selectFistOperationTypeAndValuesCommand?.Dispose();
					_selectFistOperationTypeAndValuesCommand = null;
				}

				disposedValue = true;
			}
		}

		public void Dispose() {
			Dispose(true);
		}
		#endregion
	}

	#endregion //JournalPartiallyRecordInfoReader class
}
