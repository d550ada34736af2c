/*
 * Opens a SQLite project database, either creating and seeding a new file or checking the schema
 * version of an existing one, and hands out lazily built providers for each kind of record, all
 * sharing one main database queue. Extra queues on the same file are opened on demand for long
 * operations, asynchronous use, journal work and sync management. For an in-memory database they
 * all alias the main queue, because a second connection would see a different, empty database.
 * Provider edits reach the file only through Commit, which walks the created providers in a fixed
 * order; BeginTransaction, Dispose, CompactDatabase and FullBackupTo each commit first. Dispose
 * releases the sync manager, then the extra queues, then commits and finalizes registered
 * providers on the main connection before closing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FTM.Data.DF.Config;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Properties;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.Sync;
using FTM.Data.DF.Utils;
using FTM.Shared.Logging;
using System.Data.SQLite;
using FTM.Shared;
using FTM.Shared.Disposables;

namespace FTM.Data.DF.SQLiteImpl
{
	/// <summary>
	/// Most members throw ObjectDisposedException once Dispose has run; the flag is set only at the
	/// very end of Dispose, so the commit performed during disposal still passes those checks.
	/// </summary>
	public class SQLiteDatabaseManager : ISQLiteDatabaseManager, IExtDisposable, IDisposable, IDatabaseManager, ISyncDbLogHelper, IDynamicFilterIdProviderFactory
	{
		#region Data

		const int cDatabaseVersion = 20200615;
		/// <summary>
		/// Connection timeout in seconds (3600, one hour), given only to multi-threaded
		/// DatabaseQueue instances; SingleThreadDatabaseQueue instances are built without it.
		/// </summary>
		private const int ConnectionTimeoutInSec = 3600;
        /// <summary>
        /// Decided once in the constructor and only for files that already exist, so new files and
        /// in-memory databases are writable; it is passed to every queue opened later.
        /// </summary>
        bool _isReadOnly;
		/// <summary>
		/// Main queue: providers, Commit, maintenance and backup run through it, and the secondary
		/// queues alias it for in-memory databases.
		/// </summary>
		ISQLiteDatabaseQueue _databaseQueue;
		/// <summary>
		/// Stores database file path
		/// </summary>
		string _dbPath;
		/// <summary>
		/// Kept so every secondary queue, the backup copy and the ATTACH in CopySyncDbTo open the
		/// file with the same key.
		/// </summary>
		string _password;

		/// <summary>
		/// Stores queue object that able to run long operation such as GEDCOM loading and database compaction
		/// </summary>
		ISQLiteDatabaseQueue _longOpDbQueue;
		/// <summary>
		/// Set only at the end of Dispose; IsDisposed reads it.
		/// </summary>
		bool _disposed = false;
		/// <summary>
		/// Created on first use of AsyncPurposeDatabaseQueue; never created in single-thread mode,
		/// because that property throws there.
		/// </summary>
		ISQLiteDatabaseQueue _asyncPurpDbQueue;
		/// <summary>
		/// Chooses SingleThreadDatabaseQueue over DatabaseQueue for every queue and makes most
		/// providers call UseCustomObjectIDManagment.
		/// </summary>
		bool _useSingleThreadQueue;
		/// <summary>
		/// Created on first use of SyncManagerDatabaseQueue; disposed by Dispose and included in
		/// logging and schema-change notifications.
		/// </summary>
		ISQLiteDatabaseQueue _syncManagerDbQueue;

        /// <summary>
        /// Page size forwarded to every queue this manager opens; FullBackupTo passes the source's
        /// page size here when it builds the backup manager.
        /// </summary>
        readonly int? _requiredPageSize;
        /// <summary>
        /// Opened during construction through JournalDatabaseQueue, for the journal provider.
        /// </summary>
        private ISQLiteDatabaseQueue _journalDbQueue;

		#endregion

		#region Constructor

		/// <summary>
		/// Create DatabaseManager that work with SQLite database
		/// </summary>
		/// <param name="dbPath">Specifies path to SQLite3 database file. Could be specified as ":memory:". Must be non-null.</param>
		/// <param name="password">Password that is used to decrypt the SQLite database file. Could be null.</param>
		/// <param name="createNewIfAbsend">If it is true all tables will be created if database file doesn't exist</param>
		/// <param name="createIndex">If it is true all indexes will be created if database file doesn't exist</param>
		/// <param name="seedData">If it is true seeding data will be added to database if database file doesn't exist</param>
		/// <param name="foreignkeys">If it is true foreignkeys will be created if database file doesn't exist and solid link between tables will be created</param>
		/// <param name="useSingleThreadQueue">If true SingleThreadDatabaseQueue is used</param>
		/// <param name="dontCheckExclusiveAccess">If false exclusive access to database file will be performed before any access to file.</param>
        /// <param name="requiredPageSize"> If not null specifies required page size of database file that will be used </param>
		/// <exception cref="System.NullReferenceException">If dbPath is equals to null</exception>
		/// <exception cref="System.Data.SQLiteException">Wrong password and exclusive access is not acquired to a given database file</exception>
		/// <exception cref="System.IO.FileNotFoundException">If createNewIfAbsend is false and target file doesn't exist</exception>
		public SQLiteDatabaseManager(
			string dbPath,
			string password,
			bool createNewIfAbsend = true,
			bool createIndex = true,
			bool seedData = true,
			bool foreignkeys = true,
			bool useSingleThreadQueue = false,
			bool dontCheckExclusiveAccess = false,
            int? requiredPageSize = null)
		{
			// Without this check a null path would pass string.Equals and File.Exists, which
			// returns false for null, and only fail later inside a queue.
			if (null == dbPath)
			{
				throw new NullReferenceException("'dbPath' param is equals to null");
			}

		    _requiredPageSize = requiredPageSize;
			// The comparison ignores case, so ":MEMORY:" is also in-memory; such a database never
			// counts as existing and always goes through InitNewDB.
			bool isMemoryDb = string.Equals(dbPath, ":memory:", StringComparison.OrdinalIgnoreCase);
			bool isDbFileExist = isMemoryDb ? false : System.IO.File.Exists(dbPath);
			// A missing file is an error only when creation was not requested; the in-memory case
			// is exempt because there is no file to find.
			if (!isMemoryDb && !isDbFileExist && !createNewIfAbsend)
			{
				throw new System.IO.FileNotFoundException(dbPath);
			}
			_useSingleThreadQueue = useSingleThreadQueue;
			ISQLiteDatabaseQueue theDQ = null;
			try
			{
			    if (isDbFileExist)
			    {
                    // With dontCheckExclusiveAccess set, FileUtils.HasWritePermissionOnFile is
                    // used, otherwise FileUtils.CanWriteToFile; either returning false, or the
                    // ReadOnly file attribute, puts the manager into read-only mode.
                    bool haveWriteAccess = dontCheckExclusiveAccess ? FileUtils.HasWritePermissionOnFile(dbPath) : FileUtils.CanWriteToFile(dbPath);
                    bool fileIsReadOnly = System.IO.File.Exists(dbPath) ? (System.IO.File.GetAttributes(dbPath) & System.IO.FileAttributes.ReadOnly) > 0 : false;
                    _isReadOnly = !haveWriteAccess || fileIsReadOnly;
			    }

				// The read-only flag and required page size go to the queue; only DatabaseQueue
				// gets the one-hour connection timeout.
				theDQ = _useSingleThreadQueue
						? new SingleThreadDatabaseQueue(dbPath, password, foreignkeys, createNewIfAbsend, _isReadOnly, _requiredPageSize)
						: (ISQLiteDatabaseQueue)new DatabaseQueue(dbPath, password, foreignkeys, createNewIfAbsend, _isReadOnly, _requiredPageSize) {ConnectionDefaultTimeout = ConnectionTimeoutInSec};

				theDQ.ExecuteSync(conn =>
				{
					// A null connection makes this callback, like every ExecuteSync callback in
					// this class, simply do nothing.
					if (null == conn)
					{
						return;
					}
					using (SQLiteCommand cmd = new SQLiteCommand(conn))
					{
						cmd.CommandText = "PRAGMA synchronous = 0";
						cmd.ExecuteNonQuery();
						cmd.CommandText = "PRAGMA journal_mode = MEMORY";
						cmd.ExecuteNonQuery();
					}
				});

				//Create/seed database file if it doesn't exist
				if (!isDbFileExist)
				{
					// Schema creation runs only when the file did not exist before this
					// constructor; an existing file is checked instead.
					InitNewDB(theDQ, createIndex, seedData);
				}
				else
				{
                    // Reads the IsReadOnly property, which works because _disposed is still false;
                    // read-only files skip both the version check and the write probe.
                    InitExistedDB(theDQ, IsReadOnly);
				}

				//Everything fine, assign theDQ to databaseQueue and disposing theDQ in case of exception
				_databaseQueue = theDQ;
				// _dbPath and _password must be set before CreateLongQueue, which reads them to
				// open its own queue and, for ":memory:", aliases the main queue just assigned.
				_dbPath = dbPath;
                _password = password;

			    // The long-operation queue is opened eagerly; a failure inside it lands in the
			    // general catch below, which disposes the main queue too and wraps the error
			    // again.
			    CreateLongQueue();
			}
			catch (NotSupportedException)
			{
				// A NotSupportedException, such as the version mismatch from InitExistedDB, is
				// rethrown unchanged, while every other failure becomes
				// DataIsNotAvailableException; either way the queue opened here is disposed first
				// so it does not outlive a failed constructor.
				theDQ?.Dispose();
				throw;
			}
			catch (Exception ex)
			{
				theDQ?.Dispose();
				throw new DataIsNotAvailableException("", ex);
			}

			// Registry of providers to finalize in Dispose; each Lazy factory below adds its
			// provider when first built, so only providers actually used end up here.
			_sqlDisposableObjects = new List<ISQLDisposable>();

			#region Providers creation

			// Each provider is built on first access; ExecutionAndPublication makes the factory
			// run at most once even with concurrent callers. In single-thread mode most providers
			// switch to UseCustomObjectIDManagment before being registered.
			_personProvider = new Lazy<SQLitePersonProvider>(
				() =>
				{
					var provider = new SQLitePersonProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_factProvider = new Lazy<SQLiteFactProvider>(
				() =>
				{
					var provider = new SQLiteFactProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_factTypeProvider = new Lazy<SQLiteFactTypeProvider>(
				() =>
				{
					var provider = new SQLiteFactTypeProvider(this);
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_mediaFileProvider = new Lazy<SQLiteMediaFileProvider>(
				() =>
				{
					var provider = new SQLiteMediaFileProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_mediaLinkProvider = new Lazy<SQLiteMediaLinkProvider>(
				() =>
				{
					var provider = new SQLiteMediaLinkProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_mediaFileBookmarkProvider = new Lazy<SQLiteMediaFileBookmarkProvider>(
				() =>
				{
					var provider = new SQLiteMediaFileBookmarkProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_childProvider = new Lazy<SQLiteChildProvider>(
				() =>
				{
					var provider = new SQLiteChildProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_relationshipProvider = new Lazy<SQLiteRelationshipProvider>(
				() =>
				{
					var provider = new SQLiteRelationshipProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_taskProvider = new Lazy<SQLiteTaskProvider>(
				() =>
				{
					var provider = new SQLiteTaskProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_publicationProvider = new Lazy<SQLitePublicationProvider>(
				() =>
				{
					var provider = new SQLitePublicationProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_noteProvider = new Lazy<SQLiteNoteProvider>(
				() =>
				{
					var provider = new SQLiteNoteProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_categoryProvider = new Lazy<SQLiteCategoryProvider>(
				() =>
				{
					var provider = new SQLiteCategoryProvider(this);
					// This provider calls UseCustomObjectIDManagment in both queue modes, not only
					// in single-thread mode.
					provider.UseCustomObjectIDManagment();
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_categoryLinkProvider = new Lazy<SQLiteCategoryLinkProvider>(
				() =>
				{
					var provider = new SQLiteCategoryLinkProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_masterSourceProvider = new Lazy<SQLiteMasterSourceProvider>(
				() =>
				{
					var provider = new SQLiteMasterSourceProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_sourceProvider = new Lazy<SQLiteSourceProvider>(
				() =>
				{
					var provider = new SQLiteSourceProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_sourceLinkProvider = new Lazy<SQLiteSourceLinkProvider>(
				() =>
				{
					var provider = new SQLiteSourceLinkProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_historyListProvider = new Lazy<SQLiteHistoryListProvider>(
				() =>
				{
					SQLiteHistoryListProvider provider = new SQLiteHistoryListProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_repositoryProvider = new Lazy<SQLiteRepositoryProvider>(
				() =>
				{
					var provider = new SQLiteRepositoryProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_placeProvider = new Lazy<SQLitePlaceProvider>(
				() =>
				{
					var provider = new SQLitePlaceProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_webLinkProvider = new Lazy<SQLiteWebLinkProvider>(
				() =>
				{
					var provider = new SQLiteWebLinkProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			// The deleted, settings and fact type providers are registered for disposal but never
			// switched to custom object ID management.
			_deletedProvider = new Lazy<SQLiteDeletedProvider>(
				() =>
				{
					var provider = new SQLiteDeletedProvider(this);
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_settingsProvider = new Lazy<SQLiteSettingsProvider>(
				() =>
				{
					var provider = new SQLiteSettingsProvider(this);
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_personExternalProvider = new Lazy<SQLitePersonExternalProvider>(
				() =>
				{
					var provider = new SQLitePersonExternalProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_familySearchHintProvider = new Lazy<SQLiteFamilySearchHintProvider>(
				() =>
				{
					var provider = new SQLiteFamilySearchHintProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_findMyPastHintProvider = new Lazy<SQLiteFindMyPastHintProvider>(
				() =>
				{
					var provider = new SQLiteFindMyPastHintProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_dynamicFilterItemProvider = new Lazy<SQLiteDynamicFilterItemProvider>(
				() =>
				{
					var provider = new SQLiteDynamicFilterItemProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_dynamicFilterProvider = new Lazy<SQLiteDynamicFilterProvider>(
				() =>
				{
					var provider = new SQLiteDynamicFilterProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			// Set up through a helper because RemoveDynamicFilterIdProvider replaces this Lazy
			// with a fresh one after dropping the provider's table.
			CreateDynamicFilterIdProviderInitilizer();
			
			// Built eagerly with the main queue and the journal queue; reading
			// JournalDatabaseQueue here opens that queue, or aliases the main one for ":memory:".
			// Being registered, the provider is finalized on the main connection in Dispose.
			_journalProvider = new SqLiteJournalProvider(
				this.DatabaseQueue,
				JournalDatabaseQueue);
			_sqlDisposableObjects.Add(_journalProvider);
			// Adapter that exposes the same journal provider through the tree vault journal
			// interface.
			_treeVaultJournalProvider = new FTM.Data.DF.DataObjectProvider.Journal.TreeVaultJournalProviderAdapter(_journalProvider);

			// The sync provider and SyncManager are lazy but not added to _sqlDisposableObjects;
			// Dispose disposes the SyncManager separately if it was created.
			_syncProvider = new Lazy<SQLiteSyncProvider>(() => new SQLiteSyncProvider(
			this.DatabaseQueue,
				JournalProvider));

			_syncManager = new Lazy<SyncManager>(() => new SyncManager(_databaseQueue, JournalProvider));

			_undoProvider = new Lazy<SQLiteUndoProvider>(
				() =>
				{
					var undoProvider = new SQLiteUndoProvider(this);
					if (_useSingleThreadQueue)
					{
						undoProvider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(undoProvider);
					return undoProvider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			// These three Lazy instances use the single-argument constructor, whose default
			// thread-safety mode is also ExecutionAndPublication.
			_changeMacroCommandProvider = new Lazy<SQLiteChangeMacroCommandProvider>(
				() =>
				{
					var provider = new SQLiteChangeMacroCommandProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				});

			_changeCommandProvider = new Lazy<DataObjectProvider.ChangeCommand.SQLiteDeferredChangeCommandProvider>(
				() =>
				{
					var provider = new DataObjectProvider.ChangeCommand.SQLiteDeferredChangeCommandProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				});

			_mediaFileOriginalProvider = new Lazy<SQLiteMediaFileOriginalProvider>(
				() =>
				{
					var provider = new SQLiteMediaFileOriginalProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				});

			_stickyNoteProvider = new Lazy<SQLiteStickyNoteProvider>(
				() =>
				{
					var provider = new SQLiteStickyNoteProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			// The cloud media, contact, contact detail and AWNode providers are not added to
			// _sqlDisposableObjects, so Dispose does not finalize them on the connection.
			_cloudMediaProvider = new Lazy<SQLiteCloudMediaProvider>(
				() => new SQLiteCloudMediaProvider(this),
				System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_contactProvider = new Lazy<SQLiteContactProvider>(
				() => new SQLiteContactProvider(this),
				System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_contactDetailProvider = new Lazy<SQLiteContactDetailProvider>(
				() => new SQLiteContactDetailProvider(this),
				System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			_aWNodeProvider = new Lazy<SQLiteAWNodeProvider>(
				() => new SQLiteAWNodeProvider(this),
				System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
			_aWNodeMediaProvider = new Lazy<SQLiteAWNodeMediaProvider>(
				() => new SQLiteAWNodeMediaProvider(this),
				System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

			#endregion
		}
		#endregion
        #region Data initialization
        /// <summary>
        /// Runs on the given queue before it is stored in _databaseQueue, hence the parameter. All
        /// steps share one transaction, so a failure anywhere leaves no partial schema behind.
        /// </summary>
        private static void InitNewDB(IDatabaseQueue theDatabaseQueue, bool createIndexes, bool seedData)
		{
			theDatabaseQueue.ExecuteSync(
				conn =>
				{
					if (null == conn)
					{
						return;
					}
					using (SQLiteTransaction tran = conn.BeginTransaction())
					{
						try
						{
							using (SQLiteCommand cmd = new SQLiteCommand(conn))
							{
								cmd.CommandText = string.Format(
									"PRAGMA user_version={0}", cDatabaseVersion);
								cmd.ExecuteScalar();

								//create tables
								cmd.CommandText = Resources.SQLite;
								// The resource holds a multi-statement script, and a single
								// ExecuteNonQuery runs all of it.
								cmd.ExecuteNonQuery();

								//create indexes
								if (createIndexes)
								{
									cmd.CommandText = Resources.SQLite_Index;
									cmd.ExecuteNonQuery();
								}

								//seed data
								if (seedData)
								{
									cmd.CommandText = Resources.SQLite_Seed;
									cmd.ExecuteNonQuery();
								    // Tags are inserted on the same connection, inside the open
								    // transaction, before the Setting rows.
								    InitializeTags(conn);
									// One command serves every Setting row: the three parameters
									// are added once and only their values change between
									// executions.
									cmd.CommandText = "INSERT INTO Setting (ID, Name, StringValue) VALUES (@id, @name, @val)";
									cmd.Parameters.Add("@id", System.Data.DbType.Int32);
									cmd.Parameters.Add("@name", System.Data.DbType.AnsiString);
									cmd.Parameters.Add("@val", System.Data.DbType.String);

									cmd.Parameters[0].Value = (int)GlobalSetup.Setting.Id.ProjectID;
									cmd.Parameters[1].Value = "ProjectID";
									cmd.Parameters[2].Value = Guid.NewGuid().ToString();
									cmd.ExecuteNonQuery();

									// HomePerson and CurrentPerson both start at person ID 1, and
									// HomePersonSex starts as "U".
									cmd.Parameters[0].Value = (int)GlobalSetup.Setting.Id.HomePerson;
									cmd.Parameters[1].Value = "HomePerson";
									cmd.Parameters[2].Value = "1";
									cmd.ExecuteNonQuery();

									cmd.Parameters[0].Value = (int)GlobalSetup.Setting.Id.CurrentPerson;
									cmd.Parameters[1].Value = "CurrentPerson";
									cmd.Parameters[2].Value = "1";     //currentPerson initially is homeperson
									cmd.ExecuteNonQuery();

									cmd.Parameters[0].Value = (int)GlobalSetup.Setting.Id.HomePersonSex;
									cmd.Parameters[1].Value = "HomePersonSex";
									cmd.Parameters[2].Value = "U";
									cmd.ExecuteNonQuery();

									cmd.Parameters[0].Value = (int)GlobalSetup.Setting.Id.HomePersonPicture;
									cmd.Parameters[1].Value = "HomePersonPicture";
									cmd.Parameters[2].Value = "";
									cmd.ExecuteNonQuery();

									cmd.Parameters[0].Value = (int)GlobalSetup.Setting.Id.HomePersonName;
									cmd.Parameters[1].Value = "HomePersonName";
									cmd.Parameters[2].Value = "";
									cmd.ExecuteNonQuery();
									
									cmd.Parameters[0].Value = (int)GlobalSetup.Setting.Id.SyncVersion;
									cmd.Parameters[1].Value = "SyncVersion";
                                    cmd.Parameters[2].Value = "1";
									cmd.ExecuteNonQuery();

                                    cmd.Parameters[0].Value = (int)GlobalSetup.Setting.Id.InitialVersion;
                                    cmd.Parameters[1].Value = "InitialVersion";
                                    // InitialVersion records the executing assembly's version
                                    // followed by the suffix "(Win)".
                                    cmd.Parameters[2].Value = $"{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}(Win)";
                                    cmd.ExecuteNonQuery();

                                }
							}
							tran.Commit();
						}
						catch (Exception)
						{
							// A failing rollback is swallowed so the original exception, not the
							// rollback error, reaches the caller.
							try
							{
								tran.Rollback();
							}
							catch (Exception)
							{
							}
							throw;
						}
					}
				});
		}

		/// <summary>
		/// Inserts the fixed set of 11 tags on the caller's connection, inside whatever transaction
		/// is open there. Called by InitNewDB when seeding and by CleanDatabase after it empties
		/// the tables.
		/// </summary>
		private static void InitializeTags(SQLiteConnection conn)
		{
			// Each tuple is (tag ID, table ID, name, is system): only the bookmark tag is a system
			// tag and belongs to the Person table; the other ten belong to MediaFile and take
			// their names from GlobalStrings.
			Tuple<int, int, string, bool>[] tagsToInsert = 
			{ 
			    new Tuple<int, int, string, bool>((int) TagProvider.TagId.Bookmark, (int)TableIndexes.Person, "SYS_BOOKMARK", true)
			    , new Tuple<int, int, string, bool>((int) TagProvider.TagId.Cemetery, (int)TableIndexes.MediaFile, GlobalStrings.Cemetery, false)
                , new Tuple<int, int, string, bool>((int) TagProvider.TagId.Census, (int) TableIndexes.MediaFile, GlobalStrings.Census, false)
			    , new Tuple<int, int, string, bool>((int) TagProvider.TagId.Documents, (int) TableIndexes.MediaFile, GlobalStrings.Documents, false)
			    , new Tuple<int, int, string, bool>((int) TagProvider.TagId.Photos, (int) TableIndexes.MediaFile, GlobalStrings.Photos, false)
			    , new Tuple<int, int, string, bool>((int) TagProvider.TagId.Video, (int) TableIndexes.MediaFile, GlobalStrings.Video, false)
			    , new Tuple<int, int, string, bool>((int) TagProvider.TagId.Audio, (int) TableIndexes.MediaFile, GlobalStrings.Audio, false)
			    , new Tuple<int, int, string, bool>((int) TagProvider.TagId.VitalRecord, (int) TableIndexes.MediaFile, GlobalStrings.VitalRecords, false)
			    , new Tuple<int, int, string, bool>((int) TagProvider.TagId.Other, (int) TableIndexes.MediaFile, GlobalStrings.Other, false)
				, new Tuple<int, int, string, bool>((int) TagProvider.TagId.Stories, (int) TableIndexes.MediaFile, GlobalStrings.Stories, false)
                , new Tuple<int, int, string, bool>((int) TagProvider.TagId.AlbumWALKTalkies, (int) TableIndexes.MediaFile, GlobalStrings.AlbumWALKTalkies, false)
            };

		    // Parameters are looked up by name, so the order in which they are added does not have
		    // to match the tuple fields.
		    using (SQLiteCommand cmd = conn.CreateCommand())
		    {
		        cmd.CommandText = "INSERT INTO Tag (ID, Name, IsSystem, TableID) VALUES (@id, @name, @issystem, @tableid)";
		        cmd.Parameters.Add("@id", System.Data.DbType.Int32);
		        cmd.Parameters.Add("@name", System.Data.DbType.String);
                cmd.Parameters.Add("@issystem", System.Data.DbType.Boolean);
		        cmd.Parameters.Add("@tableid", System.Data.DbType.Int32);

		        foreach (var tagTupple in tagsToInsert)
		        {
		            cmd.Parameters["@id"].Value = tagTupple.Item1;
		            cmd.Parameters["@tableid"].Value = tagTupple.Item2;
		            cmd.Parameters["@name"].Value = tagTupple.Item3;
                    cmd.Parameters["@issystem"].Value = tagTupple.Item4;

		            cmd.ExecuteNonQuery();
		        }
		    }
		}

		/// <summary>
		/// Checks an existing file before use; read-only files are accepted as they are, with
		/// neither check run.
		/// </summary>
		private static void InitExistedDB(IDatabaseQueue theDatabaseQueue, bool isReadOnly)
		{
            if (!isReadOnly)
            {
                //Procedure don't perform in readonly mode
                theDatabaseQueue.ExecuteSync(
                conn =>
                {
                    if (null == conn)
                    {
                        return;
                    }
                    using (SQLiteCommand cmd = new SQLiteCommand(conn))
                    {
                        cmd.CommandText = String.Format("PRAGMA user_version");
                        // SQLite reports 0 for a file whose user_version was never set, so such a
                        // file fails this test and is refused; only a null or DBNull result skips
                        // the check.
                        object userVersion = cmd.ExecuteScalar();
                        if ( userVersion != null
                            && !DBNull.Value.Equals(userVersion)
                            && cDatabaseVersion != userVersion.ToInt64())
                        {
                            // NotSupportedException is the one failure the constructor passes
                            // through without wrapping.
                            throw new NotSupportedException(string.Format("Current ({0}) version of database file is not supported", userVersion));
                        }
                        // A random name, "CI_" followed by 32 hex digits, cannot collide with a
                        // real table; Guid format "N" leaves out hyphens, which keeps the name a
                        // valid identifier.
                        string tableName = "CI_" + Guid.NewGuid().ToString("N");
                        //At this point we'll assume that user have the write permission to his own file.
                        cmd.CommandText = "CREATE TABLE " + tableName + " (ID INTEGER PRIMARY KEY AUTOINCREMENT, DATA TEXT)";
                        cmd.ExecuteScalar(); //Failed here if current user doesn't have sufficient rights

                        // The probe table is dropped at once, so a successful probe leaves the
                        // schema as it was.
                        cmd.CommandText = "DROP TABLE " + tableName;
                        cmd.ExecuteScalar();
                    }
                });

            }
		}
        #endregion

        #region IDatabaseManager
        #region Providers

        /// <summary>
        /// These properties delegate to the matching Get method, which performs the disposal check
        /// and creates the provider on first use.
        /// </summary>
        public ICategoryLinkProvider CategoryLinkProvider
		{
			get { return GetCategoryLinkProvider(); }
		}
		public ICategoryProvider CategoryProvider
		{
			get { return GetCategoryProvider(); }
		}
		public IMediaLinkProvider MediaLinkProvider
		{
			get { return GetMediaLinkProvider(); }
		}
		public ISourceProvider SourceProvider
		{
			get { return GetSourceProvider(); }
		}
		public IMasterSourceProvider MasterSourceProvider
		{
			get { return GetMasterSourceProvider(); }
		}
		public IRepositoryProvider RepositoryProvider
		{
			get { return GetRepositoryProvider(); }
		}
		public ISourceLinkProvider SourceLinkProvider
		{
			get { return GetSourceLinkProvider(); }
		}
		public IFactProvider FactProvider
		{
			get { return GetFactProvider(); }
		}
		public IRelationshipProvider RelationshipProvider
		{
			get { return GetRelationshipProvider(); }
		}
		public IPersonProvider PersonProvider
		{
			get { return GetPersonProvider(); }
		}
		public IPlaceProvider PlaceProvider
		{
			get { return GetPlaceProvider(); }
		}
		public IWebLinkProvider WebLinkProvider
		{
			get { return GetWebLinkProvider(); }
		}
		public IMediaFileProvider MediaFileProvider
		{
			get { return GetMediaFileProvider(); }
		}
		public IMediaFileOriginalProvider MediaFileOriginalProvider
		{
			get { return GetMediaFileOriginalProvider(); }
		}
		public IFactTypeProvider FactTypeProvider
		{
			get { return GetFactTypeProvider(); }
		}
		public IChildProvider ChildProvider
		{
			get { return GetChildProvider(); }
		}
		public IDynamicFilterItemProvider DynamicFilterItemProvider
		{
			get { return GetDynamicFilterItemProvider(); }
		}
		public IDynamicFilterProvider DynamicFilterProvider
		{
			get { return GetDynamicFilterProvider(); }
		}
		public IDynamicFilterIdProvider DynamicFilterIdProvider
		{
			get { return GetDynamicFilterIdProvider(); }
		}
		/// <summary>
		/// Checks disposal itself; GetSettingsProvider delegates here, so both share this check.
		/// </summary>
		public ISQLiteSettingsProvider SettingsProvider
		{
			get
			{
				if (IsDisposed)
				{
					throw new ObjectDisposedException("SQLiteDatabaseManager");
				}
				return this._settingsProvider.Value;
			}
		}
		/// <summary>
		/// Returns the same instance as GetChangeCommandProvider, cast to the SQLite-specific
		/// interface.
		/// </summary>
		public FTM.Data.DF.SQLiteImpl.DataObjectProvider.ChangeCommand.ISQLiteDeferredChangeCommandProvider ChangeCommandProvider
		{
			get { return (FTM.Data.DF.SQLiteImpl.DataObjectProvider.ChangeCommand.ISQLiteDeferredChangeCommandProvider)this.GetChangeCommandProvider(); }
		}

		public IChangeMacroCommandProvider ChangeMacroCommandProvider
		{
			get { return GetChangeMacroCommandProvider(); }
		}

		public IStickyNoteProvider StickyNoteProvider
		{
			get { return GetStickyNoteProvider(); }
		}

		/// <summary>
		/// Returns a static table name and, unlike most members, still works after disposal.
		/// </summary>
		public string StickyNotesTableName
		{
			get { return SQLiteStickyNoteProvider.sTableName; }
		}

		/// <summary>
		/// Like SettingsProvider it checks disposal itself, and GetCloudMediaProvider delegates
		/// here.
		/// </summary>
		public ISQLiteCloudMediaProvider CloudMediaProvider
		{
			get
			{
				if (IsDisposed)
				{
					throw new ObjectDisposedException("SQLiteDatabaseManager");
				}
				return this._cloudMediaProvider.Value;
			}
		}

		public IContactProvider ContactProvider
		{
			get { return GetContactProvider(); }
		}

		#region SQLite queues

		/// <summary>
		/// Provides access to database queue to be used for purposes which should'n block normal database query workflow for either period of time,
		/// also it could be used for access to database without any permissions to make changes to the project database which befor will raise exception.
		/// 
		/// Note when database manager works in the singleThread mode call to this property will raise an exception
		/// </summary>
		public IDatabaseQueue AsyncPurposeDatabaseQueue
		{
			// Builds the queue on first access. It throws in single-thread mode before anything is
			// opened, and for ":memory:" it returns the main queue.
			get
			{
				if (IsDisposed)
				{
					throw new ObjectDisposedException("SQLiteDatabaseManager");
				}

				if (_useSingleThreadQueue)
				{
					throw new ApplicationException("SQLiteDatabaseManager works in single thread mode");
				}

				if (null == _asyncPurpDbQueue)
				{
					if (!string.Equals(_dbPath, ":memory:", StringComparison.OrdinalIgnoreCase))
					{
						try
						{
							// Opened with foreign keys on and createNew false, so the file must
							// already exist; no connection timeout is set on this queue.
							_asyncPurpDbQueue = new DatabaseQueue(_dbPath, this._password, true, false, _isReadOnly, _requiredPageSize);
							_asyncPurpDbQueue.ExecuteSync(
								conn =>
								{
									if (null == conn)
									{
										return;
									}
									using (SQLiteCommand cmd = new SQLiteCommand(conn))
									{
										cmd.CommandText = "PRAGMA synchronous = 0";
										cmd.ExecuteNonQuery();
										cmd.CommandText = "PRAGMA journal_mode = MEMORY";
										cmd.ExecuteNonQuery();
									}
								});
							
							// If logging was enabled before this queue existed, the queue logs
							// from its creation onward.
							if (this._isLoggingEnabled)
							{
							    _logStream.WriteLine($"_asyncPurpDbQueue created: {_asyncPurpDbQueue.UniqueId}");
									_asyncPurpDbQueue.EnableLogging(_logStream);
							}
						}
						catch (SQLiteException sqlite_ex)
						{
							// The field is reset to null after disposal so the next access tries
							// again rather than returning a broken queue.
							if (null != _asyncPurpDbQueue)
							{
								_asyncPurpDbQueue.Dispose();
								_asyncPurpDbQueue = null;
							}
							throw new DataIsNotAvailableException("", sqlite_ex);
						}
					}
					else
					{
						_asyncPurpDbQueue = this._databaseQueue;
					}
				}
				return _asyncPurpDbQueue;
			}
		}

		/// <summary>
		/// Most provider, maintenance and backup code in this class reaches the main connection
		/// through this property.
		/// </summary>
		public IDatabaseQueue DatabaseQueue
		{
			get
			{
				if (IsDisposed)
				{
					throw new ObjectDisposedException("SQLiteDatabaseManager");
				}

				return _databaseQueue;
			}
		}

		/// <summary>
		/// Returns an empty string after Dispose, since Dispose clears the main queue field, rather
		/// than throwing.
		/// </summary>
		public string ConnectionString
		{
		    get
		    {
		        if (_databaseQueue != null
		            && _databaseQueue != null)
		        {
		            return _databaseQueue.ConnectionString;
		        }

		        return string.Empty;
		    }
		}

        /// <summary>
        /// Provides access to database queue that able to run long operation such as GEDCOM loading
        /// </summary>
        public IDatabaseQueue LongOperationsDatabaseQueue
		{
			// Calls CreateLongQueue on every access; its null check makes each call after the
			// first return at once.
			get
			{
				if (IsDisposed)
				{
					throw new ObjectDisposedException("SQLiteDatabaseManager");
				}

				CreateLongQueue();
			    return _longOpDbQueue;
			}
		}

	    private void CreateLongQueue()
	    {
	        if (null == _longOpDbQueue)
	        {
	            if (!string.Equals(_dbPath, ":memory:", StringComparison.OrdinalIgnoreCase))
	            {
	                try
	                {
	                    // Unlike AsyncPurposeDatabaseQueue, this queue is also available in
	                    // single-thread mode.
	                    _longOpDbQueue = _useSingleThreadQueue
	                        ? new SingleThreadDatabaseQueue(_dbPath, _password, true, false, _isReadOnly, _requiredPageSize)
	                        : (ISQLiteDatabaseQueue) new DatabaseQueue(_dbPath, this._password, true, false, _isReadOnly, _requiredPageSize) {ConnectionDefaultTimeout = ConnectionTimeoutInSec};
	                    _longOpDbQueue.ExecuteSync(
	                        conn =>
	                        {
	                            if (null == conn)
	                            {
	                                return;
	                            }
	                            using (SQLiteCommand cmd = new SQLiteCommand(conn))
	                            {
	                                cmd.CommandText = "PRAGMA synchronous = 0";
	                                cmd.ExecuteNonQuery();
	                                cmd.CommandText = "PRAGMA journal_mode = MEMORY";
	                                cmd.ExecuteNonQuery();
	                            }
	                        });
	                    if (this._isLoggingEnabled)
	                    {
	                        _logStream.WriteLine($"_longOpDbQueue created: {_longOpDbQueue.UniqueId}");
	                        _longOpDbQueue.EnableLogging(_logStream);
	                    }
	                }
	                catch (SQLiteException sqlite_ex)
	                {
	                    if (null != _longOpDbQueue)
	                    {
	                        _longOpDbQueue.Dispose();
	                        _longOpDbQueue = null;
	                    }
                        throw new DataIsNotAvailableException("", sqlite_ex);
	                }
	            }
	            else
	            {
	                _longOpDbQueue = _databaseQueue;
	            }
	        }
	    }

		/// <summary>
		/// The journal provider exists from construction on, so it is returned directly.
		/// </summary>
		public ISQLiteJournalProvider JournalProvider
		{
			get 
			{
				if (IsDisposed)
				{
					throw new ObjectDisposedException("SQLiteDatabaseManager");
				}
				return this._journalProvider;
			}
		}

		/// <summary>
		/// Opens the sync manager queue on first access through CreateSyncManagerQueue and returns
		/// it.
		/// </summary>
		private ISQLiteDatabaseQueue SyncManagerDatabaseQueue
		{
			get
			{
				if (IsDisposed)
				{
					throw new ObjectDisposedException("SQLiteDatabaseManager");
				}

				CreateSyncManagerQueue();
			    return _syncManagerDbQueue;
			}
		}

	    /// <summary>
	    /// Same pattern as CreateLongQueue, applied to the sync manager queue.
	    /// </summary>
	    private void CreateSyncManagerQueue()
	    {
	        if (null == _syncManagerDbQueue)
	        {
	            if (!string.Equals(_dbPath, ":memory:", StringComparison.OrdinalIgnoreCase))
	            {
	                try
	                {
	                    _syncManagerDbQueue = _useSingleThreadQueue
	                        ? new SingleThreadDatabaseQueue(_dbPath, this._password, true, false, _isReadOnly, _requiredPageSize)
	                        : (ISQLiteDatabaseQueue) new DatabaseQueue(_dbPath, this._password, true, false, _isReadOnly, _requiredPageSize) {ConnectionDefaultTimeout = ConnectionTimeoutInSec};

	                    _syncManagerDbQueue.ExecuteSync(
	                        conn =>
	                        {
	                            if (null == conn)
	                            {
	                                return;
	                            }
	                            using (SQLiteCommand cmd = new SQLiteCommand(conn))
	                            {
	                                cmd.CommandText = "PRAGMA synchronous = 0";
	                                cmd.ExecuteNonQuery();
	                                cmd.CommandText = "PRAGMA journal_mode = MEMORY";
	                                cmd.ExecuteNonQuery();
	                            }
	                        });
	                    if (this._isLoggingEnabled)
	                    {
	                        _logStream.WriteLine($"_syncManagerDbQueue created: {_syncManagerDbQueue.UniqueId}");
	                        _syncManagerDbQueue.EnableLogging(_logStream);
	                    }
	                }
	                catch (SQLiteException sqlite_ex)
	                {
	                    if (null != _syncManagerDbQueue)
	                    {
	                        _syncManagerDbQueue.Dispose();
	                        _syncManagerDbQueue = null;
	                    }
                        throw new DataIsNotAvailableException("", sqlite_ex);
	                }
	            }
	            else
	            {
	                _syncManagerDbQueue = _databaseQueue;
	            }
	        }
	    }

        /// <summary>
        /// First read during construction, when the journal provider is built.
        /// </summary>
        private ISQLiteDatabaseQueue JournalDatabaseQueue
		{
			get
			{
				if (IsDisposed)
				{
					throw new ObjectDisposedException("SQLiteDatabaseManager");
				}

				CreateJournalDatabaseQueue();
				return _journalDbQueue;
			}
		}

		/// <summary>
		/// Same pattern as CreateLongQueue, applied to the journal queue; it is created in both
		/// queue modes.
		/// </summary>
		private void CreateJournalDatabaseQueue()
		{
			if (null == _journalDbQueue)
			{
				if (!string.Equals(_dbPath, ":memory:", StringComparison.OrdinalIgnoreCase))
				{
					try
					{
						_journalDbQueue = _useSingleThreadQueue 
                            ? new SingleThreadDatabaseQueue(_dbPath, this._password, true, false, _isReadOnly, _requiredPageSize) 
                            : (ISQLiteDatabaseQueue)new DatabaseQueue(_dbPath, this._password, true, false, _isReadOnly, _requiredPageSize) { ConnectionDefaultTimeout = ConnectionTimeoutInSec };
						_journalDbQueue.ExecuteSync(
							conn =>
							{
								if (null == conn)
								{
									return;
								}
								using (SQLiteCommand cmd = new SQLiteCommand(conn))
								{
									cmd.CommandText = "PRAGMA synchronous = 0";
									cmd.ExecuteNonQuery();
									cmd.CommandText = "PRAGMA journal_mode = MEMORY";
									cmd.ExecuteNonQuery();
								}
							});
						if (this._isLoggingEnabled)
						{
						    _logStream.WriteLine($"_journalDbQueue created: {_journalDbQueue.UniqueId}");
							_journalDbQueue.EnableLogging(_logStream);
						}
					}
					catch (SQLiteException sqlite_ex)
					{
						if (null != _journalDbQueue)
						{
							_journalDbQueue.Dispose();
							_journalDbQueue = null;
						}
						throw new DataIsNotAvailableException("", sqlite_ex);
					}
				}
				else
				{
					_journalDbQueue = _databaseQueue;
				}
			}
		}
		#endregion

		/// <summary>
		/// Returns the adapter built in the constructor around the journal provider.
		/// </summary>
		public FTM.Data.DF.DataObjectProvider.Journal.ITreeVaultJournalProvider TreeVaultJournalProvider
		{
			get
			{
				if (IsDisposed)
				{
					throw new ObjectDisposedException("SQLiteDatabaseManager");
				}

				return this._treeVaultJournalProvider;
			}
		}

		/// <summary>
		/// A second call returns at once. The sync manager goes first, then the secondary queues,
		/// then pending changes are committed and registered providers finalized on the main
		/// connection, and only then is the main queue closed.
		/// </summary>
		public void Dispose()
		{
			if (_disposed)
			{
				return;
			}

			var syncManager = _syncManager;
			// Only a SyncManager that was actually created is disposed; reading Value otherwise
			// would create one just to dispose it.
			if (syncManager?.IsValueCreated == true)
			{
				syncManager.Value.Dispose();
				syncManager = null;
				this._syncManager = null;
			}

			bool isMemoryDb = string.Equals(this._dbPath, ":memory:", StringComparison.OrdinalIgnoreCase);
			// For ":memory:" the secondary queues are the main queue itself, so they are skipped
			// here and covered by the main queue's disposal below.
			if (!isMemoryDb)
			{
				if (null != this._journalDbQueue)
				{
					this._journalDbQueue.Dispose();
					this._journalDbQueue = null;
				}

				if (null != this._syncManagerDbQueue)
				{
					this._syncManagerDbQueue.Dispose();
					this._syncManagerDbQueue = null;
				}


				if (null != this._asyncPurpDbQueue)
				{
					this._asyncPurpDbQueue.Dispose();
					this._asyncPurpDbQueue = null;
				}

				if (null != this._longOpDbQueue)
				{
					this._longOpDbQueue.Dispose();
					this._longOpDbQueue = null;
				}
			}

			if (null != this._databaseQueue)
			{
				try
				{
					// Commit still works because _disposed is set only at the end. Errors from the
					// commit or from finalization are swallowed so the main queue is always
					// closed.
					this.Commit();
					this._databaseQueue.ExecuteSync(
						conn =>
						{
							if (null == conn)
							{
								return;
							}
							//Dispose all sqlite objects
							CollectionsExtensions.Dispose(_sqlDisposableObjects, conn);
						});

				}
				catch (DataIsNotAvailableException)
				{
				}
				catch (Exception)
				{
				}

				this._databaseQueue.Dispose();
				this._databaseQueue = null;
			}

			// Set last so the Commit call above does not throw ObjectDisposedException.
			_disposed = true;
		}

		public bool IsDisposed
		{
			get { return _disposed; }
		}

		#region GetXXXProvider

		/// <summary>
		/// Each Get method throws after disposal and otherwise reads Lazy.Value, which on the first
		/// call runs the constructor's factory and registers the provider for finalization.
		/// </summary>
		public IMasterSourceProvider GetMasterSourceProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _masterSourceProvider.Value;
		}

		public ICategoryLinkProvider GetCategoryLinkProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _categoryLinkProvider.Value;
		}

		public ICategoryProvider GetCategoryProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _categoryProvider.Value;
		}

		public IChildProvider GetChildProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _childProvider.Value;
		}

		public IDeletedProvider GetDeletedProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _deletedProvider.Value;
		}

		public IFactProvider GetFactProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _factProvider.Value;
		}

		public IFactTypeProvider GetFactTypeProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _factTypeProvider.Value;
		}

		public IHistoryListProvider GetHistoryListProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _historyListProvider.Value;
		}

		public IMediaFileBookmarkProvider GetMediaFileBookmarkProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _mediaFileBookmarkProvider.Value;
		}

		public IMediaFileProvider GetMediaFileProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _mediaFileProvider.Value;
		}

		public IMediaLinkProvider GetMediaLinkProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _mediaLinkProvider.Value;
		}

		public INoteProvider GetNoteProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _noteProvider.Value;
		}

		public IPersonProvider GetPersonProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _personProvider.Value;
		}

		public IPlaceProvider GetPlaceProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _placeProvider.Value;
		}

		public IPublicationProvider GetPublicationProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _publicationProvider.Value;
		}

		public IRelationshipProvider GetRelationshipProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _relationshipProvider.Value;
		}

		public IRepositoryProvider GetRepositoryProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _repositoryProvider.Value;
		}

		/// <summary>
		/// Disposal is checked inside the SettingsProvider property.
		/// </summary>
		public ISettingsProvider GetSettingsProvider()
		{
			return this.SettingsProvider;
		}

		public ISourceProvider GetSourceProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _sourceProvider.Value;
		}

		public ISourceLinkProvider GetSourceLinkProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _sourceLinkProvider.Value;
		}

		public ITaskProvider GetTaskProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _taskProvider.Value;
		}

		public IWebLinkProvider GetWebLinkProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _webLinkProvider.Value;
		}

		public IPersonExternalProvider GetPersonExternalProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _personExternalProvider.Value;
		}

		public IDynamicFilterProvider GetDynamicFilterProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _dynamicFilterProvider.Value;
		}

		public IDynamicFilterIdProvider GetDynamicFilterIdProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _dynamicFilterIdProvider.Value;
		}

		/// <summary>
		/// Static table name of the dynamic filter ID provider; reading it does not create the
		/// provider.
		/// </summary>
		public string GetTableName()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return SqLiteDynamicFilterIdProvider.sTableName;
		}

		/// <summary>
		/// Does nothing unless the provider was created. Otherwise it drops the provider's table,
		/// finalizes the provider on the main connection, and installs a new Lazy so the next
		/// GetDynamicFilterIdProvider builds a fresh provider.
		/// </summary>
		public void RemoveDynamicFilterIdProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			if (_dynamicFilterIdProvider.IsValueCreated)
			{
				_dynamicFilterIdProvider.Value.DeleteTable();
				this.DatabaseQueue.ExecuteSync(conn =>
				{
					if (null != conn)
					{
						_dynamicFilterIdProvider.Value.Dispose(conn);                        
					}
				});
				CreateDynamicFilterIdProviderInitilizer();
			}
		}

		/// <summary>
		/// Used by the constructor and by RemoveDynamicFilterIdProvider; the provider each Lazy
		/// builds registers itself in _sqlDisposableObjects.
		/// </summary>
		private void CreateDynamicFilterIdProviderInitilizer()
		{
			_dynamicFilterIdProvider = new Lazy<SqLiteDynamicFilterIdProvider>(
				() =>
				{
					var provider = new SqLiteDynamicFilterIdProvider(this);
					if (_useSingleThreadQueue)
					{
						provider.UseCustomObjectIDManagment();
					}
					_sqlDisposableObjects.Add(provider);
					return provider;
				}, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
		}

		public IDynamicFilterItemProvider GetDynamicFilterItemProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _dynamicFilterItemProvider.Value;
		}

		public IFamilySearchHintProvider GetFamilySearchHintProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _familySearchHintProvider.Value;
		}

		public IFindMyPastHintProvider GetFindMyPastHintProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _findMyPastHintProvider.Value;
		}

		/// <summary>
		/// Built on first call from the main queue and the journal provider.
		/// </summary>
		public FTM.Data.DF.DataObjectProvider.ISyncProvider GetSyncProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _syncProvider.Value;
		}


		public IUndoProvider GetUndoProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _undoProvider.Value;
		}

		public IChangeCommandProvider GetChangeCommandProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _changeCommandProvider.Value;
		}

		public IChangeMacroCommandProvider GetChangeMacroCommandProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _changeMacroCommandProvider.Value;
		}
		public IMediaFileOriginalProvider GetMediaFileOriginalProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _mediaFileOriginalProvider.Value;
		}

		/// <summary>
		/// Fixed at construction by the write-access check there.
		/// </summary>
		public bool IsReadOnly
		{
            get
			{
				if (IsDisposed)
				{
					throw new ObjectDisposedException("SQLiteDatabaseManager");
				}

				return _isReadOnly;
			}
		}

		/// <summary>
		/// Returns the eagerly built journal provider; no Lazy is involved.
		/// </summary>
		public IJournalProvider GetJournalProvider()
		{
			
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _journalProvider;
		}

		/// <summary>
		/// Service method that could be used to get required object to work with database using tree vault file
		/// </summary>
		/// <returns></returns>
		public FTM.Data.DF.DataObjectProvider.Journal.ITreeVaultJournalProvider GetTreeVaultJournalProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _treeVaultJournalProvider;
		}

		public IStickyNoteProvider GetStickyNoteProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return this._stickyNoteProvider.Value;
		}

		public ICloudMediaProvider GetCloudMediaProvider()
		{
			return this.CloudMediaProvider;
		}

		public IContactProvider GetContactProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}

			return this._contactProvider.Value;
		}

		public IContactDetailProvider GetContactDetailProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}

			return this._contactDetailProvider.Value;
		}

		public IAWNodeProvider GetAWNodeProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}

			return this._aWNodeProvider.Value;
		}
		public IAWNodeMediaProvider GetAWNodeMediaProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}

			return this._aWNodeMediaProvider.Value;
		}
		#endregion

		#region Database maintness

		/// <summary>
		/// Empties the project in place: deletes every row of each table mapped from TableIndexes,
		/// keeps FactType rows with ID up to 999, clears the Deleted tables and puts back the
		/// standard tags. Pending provider changes are not committed first.
		/// </summary>
		public void CleanDatabase()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}

			this._databaseQueue.ExecuteSync(
				conn =>
				{
					if (null == conn)
					{
						return;
					}
					//Delete all rows in current database
					using (SQLiteCommand cmd = conn.CreateCommand())
					{
						foreach (var tableId in Enum.GetValues(typeof (TableIndexes)))
						{
							var tableName = TableAndIndexAssociativity.GetTableName((TableIndexes) tableId);
							// Enum members with no mapped table are skipped; FactType is trimmed below.
							if (null != tableName && TableIndexes.FactType != (TableIndexes) tableId)
							{
								cmd.CommandText = string.Format("DELETE FROM {0}", tableName);
								cmd.ExecuteNonQuery();
							}
						}

						// 999 is the cut-off: a fact type with ID 12 stays, one with ID 1000 is
						// removed.
						cmd.CommandText = "DELETE FROM FactType WHERE ID > 999";
						cmd.ExecuteNonQuery();
						// The Deleted_* triggers marked every row removed above; the marks go too.
						cmd.CommandText = "DELETE FROM Deleted; DELETE FROM Deleted_Detail";
						cmd.ExecuteNonQuery();
					}
					// Runs after the deletes on the same connection, restoring the tags InitNewDB
					// seeds.
					InitializeTags(conn);

				});
		}

		/// <summary>
		/// Re-runs the index script on the main connection.
		/// </summary>
		public void IndexTables()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}

			this._databaseQueue.ExecuteSync(
				conn =>
				{
					if (null == conn)
					{
						return;
					}
					//Create all indexes if not
					using (SQLiteCommand cmd = conn.CreateCommand())
					{
						cmd.CommandText = Resources.SQLite_Index;
						cmd.ExecuteNonQuery();
					}
				});
		}

		/// <summary>
		/// Commits pending provider changes, removes change commands belonging to macro commands
		/// marked Deleted, then runs VACUUM to rebuild the file.
		/// </summary>
		public void CompactDatabase()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}

			//Save all project provider changes to database file first
			try
			{
				Commit();
			}
			catch (DataIsNotAvailableException ex)
			{
				// A SQLite error raised while committing is rethrown as the bare SQLiteException;
				// any other DataIsNotAvailableException is rethrown as it is.
				if (ex.InnerException is SQLiteException)
				{
					throw ex.InnerException;
				}
				else
				{
					throw;
				}
			}

			this._databaseQueue.ExecuteSync(
					conn =>
					{
						if (null == conn)
						{
							return;
						}
						DeleteDeletedMarks(conn);
						using (SQLiteCommand cmd = conn.CreateCommand())
						{
							// SQLite refuses VACUUM inside an open transaction, so this must not
							// run while one is active on the main connection.
							cmd.CommandText = "VACUUM";
							cmd.ExecuteNonQuery();
						}
					});
		}

		/// <summary>
		/// Child ChangeCommand rows go first, while their ChangeMacroCommand rows still exist for
		/// the subquery to find. Any error is swallowed so VACUUM still runs.
		/// </summary>
		private void DeleteDeletedMarks(SQLiteConnection conn)
		{
			try
			{
				using (SQLiteCommand deletingCmd = conn.CreateCommand())
				{
					deletingCmd.CommandText = "delete from ChangeCommand where ChangeMacroCommandID in (select id from ChangeMacroCommand where Deleted)";
					deletingCmd.ExecuteNonQuery();
				}

				using (SQLiteCommand deletingCmd = conn.CreateCommand())
				{
					deletingCmd.CommandText = "delete from ChangeMacroCommand where Deleted";
					deletingCmd.ExecuteNonQuery();
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Commit changes to underlying database file
		/// 
		/// After this method has been called the state of the database file does not reflect state of  
		/// provider objects. For example: if you call GetXXXProvider() for PersonProvider and make some
		/// changes to the objects all those changes will not be visible to other database objects until
		/// method Commit() will be called.
		/// </summary>
		public void Commit()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}

			//Order of commit might be important due to database queues
			//first(but not necessary the last) commit queue for DBProvider that has LongOperationDatabase queue
			if (_personProvider.IsValueCreated)
			{
				// Only providers that were created are committed; testing IsValueCreated avoids
				// building a provider just to commit it, and an uncreated provider has no pending
				// changes.
				_personProvider.Value.Commit();
			}

			//next commit queues in alphabetical order
			if (_factProvider.IsValueCreated)
			{
				_factProvider.Value.Commit();
			}
			if (_factTypeProvider.IsValueCreated)
			{
				_factTypeProvider.Value.Commit();
			}
			if (_mediaFileProvider.IsValueCreated)
			{
				_mediaFileProvider.Value.Commit();
			}
			if (_mediaLinkProvider.IsValueCreated)
			{
				_mediaLinkProvider.Value.Commit();
			}
			if (_mediaFileBookmarkProvider.IsValueCreated)
			{
				_mediaFileBookmarkProvider.Value.Commit();
			}
			if (_childProvider.IsValueCreated)
			{
				_childProvider.Value.Commit();
			}
			if (_relationshipProvider.IsValueCreated)
			{
				_relationshipProvider.Value.Commit();
			}
			if (_taskProvider.IsValueCreated)
			{
				_taskProvider.Value.Commit();
			}
			if (_publicationProvider.IsValueCreated)
			{
				_publicationProvider.Value.Commit();
			}
			if (_noteProvider.IsValueCreated)
			{
				_noteProvider.Value.Commit();
			}
			if (_categoryProvider.IsValueCreated)
			{
				_categoryProvider.Value.Commit();
			}
			if (_categoryLinkProvider.IsValueCreated)
			{
				_categoryLinkProvider.Value.Commit();
			}
			if (_masterSourceProvider.IsValueCreated)
			{
				_masterSourceProvider.Value.Commit();
			}
			if (_sourceProvider.IsValueCreated)
			{
				_sourceProvider.Value.Commit();
			}
			if (_sourceLinkProvider.IsValueCreated)
			{
				_sourceLinkProvider.Value.Commit();
			}
			if (_historyListProvider.IsValueCreated)
			{
				_historyListProvider.Value.Commit();
			}
			if (_repositoryProvider.IsValueCreated)
			{
				_repositoryProvider.Value.Commit();
			}
			if (_placeProvider.IsValueCreated)
			{
				_placeProvider.Value.Commit();
			}
			if (_webLinkProvider.IsValueCreated)
			{
				_webLinkProvider.Value.Commit();
			}
			if (_deletedProvider.IsValueCreated)
			{
				_deletedProvider.Value.Commit();
			}
			if (_settingsProvider.IsValueCreated)
			{
				_settingsProvider.Value.Commit();
			}
			if (_personExternalProvider.IsValueCreated)
			{
				_personExternalProvider.Value.Commit();
			}
			if (_dynamicFilterProvider.IsValueCreated)
			{
				_dynamicFilterProvider.Value.Commit();
			}
			if (_dynamicFilterItemProvider.IsValueCreated)
			{
				_dynamicFilterItemProvider.Value.Commit();
			}
			// The change macro command provider is committed here; the deferred change command
			// provider is not part of this sequence.
			if (_changeMacroCommandProvider.IsValueCreated)
			{
				_changeMacroCommandProvider.Value.Commit();
			}
			if (_mediaFileOriginalProvider.IsValueCreated)
			{
				_mediaFileOriginalProvider.Value.Commit();
			}
			if (_stickyNoteProvider.IsValueCreated)
			{
				_stickyNoteProvider.Value.Commit();
			}
			if (_contactProvider.IsValueCreated)
			{
				_contactProvider.Value.Commit();
			}

			if (_contactDetailProvider.IsValueCreated)
			{
				_contactDetailProvider.Value.Commit();
			}
		}

		/// <summary>
		/// Commit changes to underlying database file with ability to track progress. 
		/// </summary>
		/// <param name="callBack">
		/// Delegate that will be called after commit of each database queue. 
		/// First parameter is amount of commit queues that will be commit prior to call of this 
		/// delegate in this session. If value of frist and second parameters are equal then all
		/// queues have been committed. 
		/// Second parameter is the total count of queue that will be committed in this session.
		/// 
		/// If return value from delegate is false all remaining queues will not be committed and method
		/// will return. 
		/// </param>
		/// <remarks>
		/// After this method has been called the state of the database file does not reflect state of  
		/// provider objects. For example: if you call GetXXXProvider() for PersonProvider and make some
		/// changes to the objects all those changes will not be visible to other database objects until
		/// method Commit() will be called.
		/// </remarks>
		public void Commit(Func<int, int, bool> callBack)
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}

			if (null == callBack)
			{
				throw new ArgumentNullException("callBack");
			}

			// A first pass counts created providers so the callback reports progress against a
			// fixed total; with three created it receives (1,3), (2,3) and (3,3).
			int totalAmountOfProviderCreated = 0;
			if (_personProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_factProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_factTypeProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_mediaFileProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_mediaLinkProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_mediaFileBookmarkProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_childProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_relationshipProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_taskProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_publicationProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_noteProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_categoryProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_categoryLinkProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_masterSourceProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_sourceProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_sourceLinkProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_historyListProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_dynamicFilterProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_dynamicFilterItemProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_repositoryProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_placeProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_webLinkProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_deletedProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_settingsProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_personExternalProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_changeMacroCommandProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_mediaFileOriginalProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_stickyNoteProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_contactProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			if (_contactDetailProvider.IsValueCreated)
			{
				totalAmountOfProviderCreated++;
			}
			// With no provider created, the callback is never called.
			if (totalAmountOfProviderCreated == 0)
			{
				return; //no changes in 
			}

			int currentCount = 0;
			if (_personProvider.IsValueCreated)
			{
				this._personProvider.Value.Commit();
				// Returning false from the callback stops at once, and providers later in the
				// order keep their changes uncommitted.
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_factProvider.IsValueCreated)
			{
				this._factProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_factTypeProvider.IsValueCreated)
			{
				this._factTypeProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_mediaFileProvider.IsValueCreated)
			{
				this._mediaFileProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_mediaLinkProvider.IsValueCreated)
			{
				this._mediaLinkProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_mediaFileBookmarkProvider.IsValueCreated)
			{
				this._mediaFileBookmarkProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_childProvider.IsValueCreated)
			{
				this._childProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_relationshipProvider.IsValueCreated)
			{
				this._relationshipProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_taskProvider.IsValueCreated)
			{
				this._taskProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_publicationProvider.IsValueCreated)
			{
				this._publicationProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_noteProvider.IsValueCreated)
			{
				this._noteProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_categoryProvider.IsValueCreated)
			{
				this._categoryProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_categoryLinkProvider.IsValueCreated)
			{
				this._categoryLinkProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_masterSourceProvider.IsValueCreated)
			{
				this._masterSourceProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_sourceProvider.IsValueCreated)
			{
				this._sourceProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_sourceLinkProvider.IsValueCreated)
			{
				this._sourceLinkProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_historyListProvider.IsValueCreated)
			{
				this._historyListProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_repositoryProvider.IsValueCreated)
			{
				this._repositoryProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_placeProvider.IsValueCreated)
			{
				this._placeProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_webLinkProvider.IsValueCreated)
			{
				this._webLinkProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			// Here the dynamic filter providers come before the deleted provider, whereas the
			// parameterless Commit commits them after the person external provider.
			if (_dynamicFilterProvider.IsValueCreated)
			{
				this._dynamicFilterProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}
			if (_dynamicFilterItemProvider.IsValueCreated)
			{
				this._dynamicFilterItemProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}
			if (_deletedProvider.IsValueCreated)
			{
				this._deletedProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_settingsProvider.IsValueCreated)
			{
				this._settingsProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_personExternalProvider.IsValueCreated)
			{
				this._personExternalProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_changeMacroCommandProvider.IsValueCreated)
			{
				this._changeMacroCommandProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_mediaFileOriginalProvider.IsValueCreated)
			{
				this._mediaFileOriginalProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_stickyNoteProvider.IsValueCreated)
			{
				this._stickyNoteProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_contactProvider.IsValueCreated)
			{
				this._contactProvider.Value.Commit();
				if (!callBack(++currentCount, totalAmountOfProviderCreated))
				{
					return;
				}
			}

			if (_contactDetailProvider.IsValueCreated)
			{
				this._contactDetailProvider.Value.Commit();
				// The result of this last callback is ignored, since nothing remains to commit.
				callBack(++currentCount, totalAmountOfProviderCreated);
			}

		}

		/// <summary>
		/// Affects the async, long-operation and main queues only; the journal and sync manager
		/// queues keep their connections.
		/// </summary>
		public void TemporaryCloseConnection()
		{
			if (null != _asyncPurpDbQueue)
			{
				this._asyncPurpDbQueue.TemporaryCloseConnection();

			}
			if (null != _longOpDbQueue)
			{
				this._longOpDbQueue.TemporaryCloseConnection();
			}
			if (null != _databaseQueue)
			{
				this._databaseQueue.TemporaryCloseConnection();
			}
		}
		/// <summary>
		/// Reopens the same three queues, in the order they were closed.
		/// </summary>
		public void OpenTemporaryClosedConnection()
		{
			if (null != _asyncPurpDbQueue)
			{
				this._asyncPurpDbQueue.OpenTemporaryClosedConnection();

			}
			if (null != _longOpDbQueue)
			{
				this._longOpDbQueue.OpenTemporaryClosedConnection();
			}
			if (null != _databaseQueue)
			{
				this._databaseQueue.OpenTemporaryClosedConnection();
			}
		}

		/// <summary>
		/// Get the SyncManager object. This object is used to synchronize project tables with other project
		/// tables or external database files.
		/// </summary>
		public SyncManager SyncManager
		{
			// Creates the SyncManager on first access from the main queue and the journal
			// provider.
			get
			{
				if (IsDisposed)
				{
					throw new ObjectDisposedException("SQLiteDatabaseManager");
				}
				return this._syncManager.Value;
			}
		}
		#endregion
		#endregion
		#endregion

		#region ISyncDbLogHelper implementation
		/// <summary>
		/// Copies the project's sync tables into a new database file. It returns without doing
		/// anything if the destination already exists; the copy has no password and its sync log
		/// tables have no indexes.
		/// </summary>
		void ISyncDbLogHelper.CopySyncDbTo(string destinationFile)
		{
			if (!string.IsNullOrEmpty(destinationFile) && System.IO.File.Exists(destinationFile))
			{
				return;
			}

			IDatabaseQueue destinationQueue = null;
			try
			{
				// createNew is true so the queue makes the file; foreign keys are enabled.
				destinationQueue = _useSingleThreadQueue
					? new SingleThreadDatabaseQueue(destinationFile, string.Empty, true, true)
					: (IDatabaseQueue)new DatabaseQueue(destinationFile, string.Empty, true, true);

				using (destinationQueue)
				{
					// The queue must also implement ISQLiteCommandCache; otherwise this cast
					// throws and the error is wrapped in DataIsNotAvailableException.
					var sqliteCommandCache = (ISQLiteCommandCache)destinationQueue;
					destinationQueue.ExecuteSync(
					conn =>
					{
						if (null == conn)
						{
							return;
						}
						using (SQLiteTransaction transDst = conn.BeginTransaction())
						{
							try
							{
								// Creates the empty sync tables in the destination, in their own
								// transaction, before the project file is attached.
								using (var cs = sqliteCommandCache.GetCommand(Resources.CreateSyncLogTablesNoIndex))
								{
									cs.Object.ExecuteNonQuery();
								}

								transDst.Commit();
							}
							catch (Exception)
							{
								transDst.Rollback();
								throw;
							}
						}
					});

					destinationQueue.ExecuteSync(
						conn =>
						{
							if (null == conn)
							{
								return;
							}
							// Single quotes are doubled so the path and key stay inside their SQL
							// string literals; a path C:\it's\db becomes C:\it''s\db.
							string escapedDbPath = this._dbPath?.Replace("'", "''");
							string escapedPassword = this._password?.Replace("'", "''");
							// Attaching makes the project tables readable as PROJECT_DB.<table> on
							// the destination connection, so each copy below is a single INSERT
							// ... SELECT.
							using (var attachCS = sqliteCommandCache.GetCommand(string.Format("ATTACH DATABASE '{0}' AS [PROJECT_DB] KEY '{1}'", escapedDbPath, escapedPassword)))
							{
								attachCS.Object.ExecuteNonQuery();
							}
						});

					destinationQueue.ExecuteSync(
							conn =>
							{
								if (null == conn)
								{
									return;
								}
								using (var trans = conn.BeginTransaction())
								{

									string selectCmd;
									// In LIKE patterns SQLite ignores ASCII case and treats "_" as
									// any one character, so "sync_%" matches names such as
									// Sync_Person.
									int tableCount = 0;
									using (var selectTableCountCS = sqliteCommandCache.GetCommand(
										"SELECT count(*) as cnt FROM PROJECT_DB.sqlite_master WHERE type = 'table' and name LIKE 'sync_%'"
										))
									{
										using (var selectReader = selectTableCountCS.Object.ExecuteReader())
										{
											if (null != selectReader && selectReader.HasRows && selectReader.Read())
											{
												//The first column of the reader contains row count
												tableCount = selectReader.GetInt32(0);
											}
										}
									}

									// With no sync tables in the project the callback returns
									// early: the transaction is disposed without commit, and the
									// detach below still runs.
									if (0 == tableCount)
									{
										return;
									}

									//Sync_Person
									selectCmd = "INSERT INTO Sync_Person SELECT Id, FtmId, AmtId, FamilySearchId, CreateDate,  ModifyDate, UID, IsTemplate FROM PROJECT_DB.Sync_Person";
									// Sync_Person, Sync_Setting and Sync_State are copied without
									// a column list, so the destination's column order must match
									// the selected order exactly.
									using (var cs = sqliteCommandCache.GetCommand(selectCmd))
									{
										cs.Object.ExecuteNonQuery();
									}


									//Sync_Relationship
									selectCmd = "INSERT INTO Sync_Relationship(Id, FtmId, AmtId, PersonId, OtherId, OwnerId, Type , CreateDate, ModifyDate)"
												+ "SELECT Id, FtmId, AmtId, PersonId, OtherId, OwnerId, Type, CreateDate, ModifyDate FROM PROJECT_DB.Sync_Relationship";
									using (var cs = sqliteCommandCache.GetCommand(selectCmd))
									{
										cs.Object.ExecuteNonQuery();
									}


									//Sync_Fact
									selectCmd = "INSERT INTO Sync_Fact(Id, FtmId, AmtId, OwnerId, CreateDate, ModifyDate, IsTemplate)"
												+ "SELECT Id, FtmId, AmtId, OwnerId, CreateDate, ModifyDate, IsTemplate FROM PROJECT_DB.Sync_Fact";
									using (var cs = sqliteCommandCache.GetCommand(selectCmd))
									{
										cs.Object.ExecuteNonQuery();
									}


									//Sync_FactDelete
									selectCmd = "INSERT INTO Sync_FactDelete(Id, FtmId, AmtId, OwnerId, CreateDate, ModifyDate)"
												+ "SELECT Id, FtmId, AmtId, OwnerId, CreateDate, ModifyDate FROM PROJECT_DB.Sync_FactDelete";
									using (var cs = sqliteCommandCache.GetCommand(selectCmd))
									{
										cs.Object.ExecuteNonQuery();
									}


									//Sync_Weblink
									selectCmd = "INSERT INTO Sync_Weblink(Id, FtmId, AmtId, OwnerId, CreateDate, ModifyDate)"
												+ "SELECT Id, FtmId, AmtId, OwnerId, CreateDate, ModifyDate FROM PROJECT_DB.Sync_Weblink";
									using (var cs = sqliteCommandCache.GetCommand(selectCmd))
									{
										cs.Object.ExecuteNonQuery();
									}


									//Sync_Note
									selectCmd = "INSERT INTO Sync_Note(Id, FtmId, AmtId, OwnerId, OwnerType, IsResearchNote, IsPrivate, CreateDate, ModifyDate)"
												+ "SELECT Id, FtmId, AmtId, OwnerId, OwnerType, IsResearchNote, IsPrivate, CreateDate, ModifyDate FROM PROJECT_DB.Sync_Note";
									using (var cs = sqliteCommandCache.GetCommand(selectCmd))
									{
										cs.Object.ExecuteNonQuery();
									}

									//Sync_Repository
									selectCmd = "INSERT INTO Sync_Repository(Id, FtmId, AmtId, CreateDate, ModifyDate, IsTemplate)"
												+ "SELECT Id, FtmId, AmtId, CreateDate, ModifyDate, IsTemplate FROM PROJECT_DB.Sync_Repository";
									using (var cs = sqliteCommandCache.GetCommand(selectCmd))
									{
										cs.Object.ExecuteNonQuery();
									}


									//Sync_Source
									selectCmd = "INSERT INTO Sync_Source(Id, FtmId, AmtId, CreateDate, ModifyDate, IsTemplate)"
												+ "SELECT Id, FtmId, AmtId, CreateDate, ModifyDate, IsTemplate FROM PROJECT_DB.Sync_Source";
									using (var cs = sqliteCommandCache.GetCommand(selectCmd))
									{
										cs.Object.ExecuteNonQuery();
									}


									//Sync_Citation
									selectCmd = "INSERT INTO Sync_Citation(Id, FtmId, AmtId, OwnerId, CitationId, CreateDate, ModifyDate, IsTemplate)"
												+ "SELECT Id, FtmId, AmtId, OwnerId, CitationId, CreateDate, ModifyDate, IsTemplate FROM PROJECT_DB.Sync_Citation";
									using (var cs = sqliteCommandCache.GetCommand(selectCmd))
									{
										cs.Object.ExecuteNonQuery();
									}


									//Sync_CitationReference
									selectCmd = "INSERT INTO Sync_CitationReference(Id, FtmId, AmtId, PersonId, FactId, CitationId, CreateDate, ModifyDate)"
												+ "SELECT Id, FtmId, AmtId, PersonId, FactId, CitationId, CreateDate, ModifyDate FROM PROJECT_DB.Sync_CitationReference";
									using (var cs = sqliteCommandCache.GetCommand(selectCmd))
									{
										cs.Object.ExecuteNonQuery();
									}


									//Sync_Artifact
									selectCmd = "INSERT INTO Sync_Artifact(Id, FtmId, AmtId, Size, CreateDate, ModifyDate, FtmWID)"
												+ "SELECT Id, FtmId, AmtId, Size, CreateDate, ModifyDate, FtmWID FROM PROJECT_DB.Sync_Artifact";
									using (var cs = sqliteCommandCache.GetCommand(selectCmd))
									{
										cs.Object.ExecuteNonQuery();
									}


									//Sync_ArtifactReference
									selectCmd = "INSERT INTO Sync_ArtifactReference(Id, FtmId, AmtId, PersonId, OwnerId, Type, CreateDate, ModifyDate)"
												+ "SELECT Id, FtmId, AmtId, PersonId, OwnerId, Type, CreateDate, ModifyDate FROM PROJECT_DB.Sync_ArtifactReference";
									using (var cs = sqliteCommandCache.GetCommand(selectCmd))
									{
										cs.Object.ExecuteNonQuery();
									}
                    						
									//Sync_Media
									selectCmd = "INSERT INTO Sync_Media(Id, Path, State, Attempts, AMTId, LastAttemptDate, DownloadUrl, UserDocStoreFileId, FtmMediaId, EndpointType, CreateDate, ModifyDate) "
                                                + "SELECT Id, Path, State, Attempts, AMTId, LastAttemptDate, DownloadUrl, UserDocStoreFileId, FtmMediaId, EndpointType, CreateDate, ModifyDate FROM PROJECT_DB.Sync_Media";
									using (var cs = sqliteCommandCache.GetCommand(selectCmd))
									{
										cs.Object.ExecuteNonQuery();
									}


									//Sync_Setting
									selectCmd = "INSERT INTO Sync_Setting SELECT Id, Name, StringValue, CreateDate, ModifyDate, UID FROM PROJECT_DB.Sync_Setting";
									using (var cs = sqliteCommandCache.GetCommand(selectCmd))
									{
										cs.Object.ExecuteNonQuery();
									}


									//Sync_State
									selectCmd = "INSERT INTO Sync_State SELECT Id, FileId, FtmId, TreeId, TreeName, TreeRights, LocaleId, TreeModified, SyncStatus, SyncType, SyncStart, " +
                                                " SyncEnd, LastSync, ErrorCode, ErrorMessage, IsSyncing, HintsSyncState, UID " +
												"FROM PROJECT_DB.Sync_State";
			                        
									// All tables are copied in one transaction, so a failing
									// INSERT leaves none of them committed.
									using (var cs = sqliteCommandCache.GetCommand(selectCmd))
									{
										cs.Object.ExecuteNonQuery();
									}

									//done! Let's go
									trans.Commit();
								}
							});

					destinationQueue.ExecuteSync(
						conn =>
						{
							if (null == conn)
							{
								return;
							}
							// The project file is detached before the using block disposes the
							// destination queue.
							using (var detachCS = sqliteCommandCache.GetCommand("DETACH DATABASE [PROJECT_DB]"))
							{
								detachCS.Object.ExecuteNonQuery();
							}
						});
				}
			}
			catch (NotSupportedException)
			{
				// As in the constructor, NotSupportedException passes through and other errors are
				// wrapped; the queue is disposed on both paths.
				destinationQueue?.Dispose();
				throw;
			}
			catch (Exception ex)
			{
				destinationQueue?.Dispose();
				throw new DataIsNotAvailableException("", ex);
			}
		}
		#endregion

		/// <summary>
		/// Commits all provider changes first so the transaction starts from a file that holds
		/// them, then wraps the main queue's transaction together with this manager.
		/// </summary>
		public IDQTransaction BeginTransaction()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}

			this.Commit();
			return new SQLiteManagedTransaction(_databaseQueue.BeginTransaction(), this);
		}

		#region Logging related stuff

		/// <summary>
		/// Stream to write all sql commands related to this instance of SQLiteDatabaseManager
		/// </summary>
		private ILogStream _logStream;
        /// <summary>
        /// Read by the queue-creation methods so queues opened after EnableSQLLog also log.
        /// </summary>
        private bool _isLoggingEnabled;

        /// <summary>
        /// Enables the SQL logging ability to this instance of SQLiteDatabaseManager.
        /// If logging is already enabled nothing no action will be performed
        /// </summary>
        /// <param name="logStream">Stream that will be used to write logging information to</param>
        /// <param name="extendedInfo">Extended string that will be written with logging information</param>
        public void EnableSQLLog(ILogStream logStream, string extendedInfo = null)
		{
			// Only the first call takes effect; a later call with another stream is ignored until
			// DisableSQLLog runs.
			if (_isLoggingEnabled)
			{
				return;
			}
			_isLoggingEnabled = true;
			_logStream = logStream;
			// Write that logging is enabled

            StringBuilder logInfo = new StringBuilder();
            logInfo.AppendLine("---- Begin logging ----");
            if (null != extendedInfo)
            {
                logInfo.AppendLine("ExtendedInfo: " + extendedInfo);
            }
            const string notCreated = "Not created";
            // Each queue is listed by UniqueId, or as "Not created" if it has not been opened yet.
            logInfo.AppendLine("_databaseQueue: " + (_databaseQueue?.UniqueId.ToString() ?? notCreated));
            logInfo.AppendLine("_longOpDbQueue: " + (_longOpDbQueue?.UniqueId.ToString() ?? notCreated));
            logInfo.AppendLine("_asyncPurpDbQueue: " + (_asyncPurpDbQueue?.UniqueId.ToString() ?? notCreated));
            logInfo.AppendLine("_syncManagerDbQueue: " + (_syncManagerDbQueue?.UniqueId.ToString() ?? notCreated));
            logInfo.AppendLine("");
			logStream.WriteLine(logInfo.ToString());

			// Turns logging on for the queues that already exist; queues opened afterwards enable
			// it in their creation methods.
			_databaseQueue?.EnableLogging(_logStream);
			_longOpDbQueue?.EnableLogging(_logStream);
			_asyncPurpDbQueue?.EnableLogging(_logStream);
			_syncManagerDbQueue?.EnableLogging(_logStream);
		}

		/// <summary>
		/// Disables the SQL logging ability to SQLiteDatabaseManager and associated objects.
		/// If logging is already disabled no action will be performed
		/// </summary>
        /// <param name="extendedInfo">Extended string that will be written with logging information</param>
        public void DisableSQLLog(string extendedInfo = null)
		{
			// Runs even when logging was never enabled; the footer is written only if a stream is
			// set.
			if (_databaseQueue != null)
			{
				_databaseQueue.DisableLogging();
			}
			if (_longOpDbQueue != null)
			{
				_longOpDbQueue.DisableLogging();
			}
			if (_asyncPurpDbQueue != null)
			{
				_asyncPurpDbQueue.DisableLogging();
			}
			if (_syncManagerDbQueue != null)
			{
				_syncManagerDbQueue.DisableLogging();
			}

            StringBuilder logInfo = new StringBuilder();
            const string notCreated = "Not created";
            logInfo.AppendLine("_databaseQueue: " + (_databaseQueue?.UniqueId.ToString() ?? notCreated));
            logInfo.AppendLine("_longOpDbQueue: " + (_longOpDbQueue?.UniqueId.ToString() ?? notCreated));
            logInfo.AppendLine("_asyncPurpDbQueue: " + (_asyncPurpDbQueue?.UniqueId.ToString() ?? notCreated));
            logInfo.AppendLine("_syncManagerDbQueue: " + (_syncManagerDbQueue?.UniqueId.ToString() ?? notCreated));

            if (null != extendedInfo)
		    {
		        logInfo.AppendLine("ExtendedInfo: " + extendedInfo);
		    }

		    logInfo.AppendLine("---- Finish logging ----");
		    logInfo.AppendLine("");

            _logStream?.WriteLine(logInfo.ToString());
			// Clearing the stream and the flag lets a later EnableSQLLog take effect again.
			_logStream = null;
			this._isLoggingEnabled = false;
		}
		#endregion

		#region Backup, compare

		/// <summary>
		/// Make full backup of current database to given file
		/// </summary>
		/// <param name="fileName">Full path to the file where full backup will be stored</param>
		/// <param name="progreccCallBack">
		/// Callback called after each step of backuping.
		/// Every call, including first and last one, report percentage of progress via out parameter.
		/// returned value from callback indicate whether caller wants to abort performing the operation
		/// </param>

		public void FullBackupTo(string fileName, Func<int, bool> progreccCallBack = null)
		{

			// Path.GetDirectoryName returns an empty string for a bare file name, and
			// Directory.Exists of that is false, so a name without a folder throws
			// DirectoryNotFoundException.
			if (false == Directory.Exists(Path.GetDirectoryName(fileName)))
			{
				throw new DirectoryNotFoundException();
			}

			// Progress runs 0 to 70 while committing, 70 to 99 while copying pages, and 100 at the
			// end; a callback returning false cancels, which deletes the partial file and returns
			// normally.
			SQLiteDatabaseManager dbMgr = null;
			try
			{
				//read pageSize
				int? pageSize = null;
				// Reads the source page size so the destination is created with the same value.
				this.DatabaseQueue.ExecuteSync(
					conn =>
					{
						if (null == conn)
						{
							return;
						}
						using (var cmd = new SQLiteCommand("PRAGMA page_size", conn))
						{
							pageSize = cmd.ExecuteScalar().ToInt32();
						}
					});


				// Arguments: create if absent, no indexes, no seed data, no foreign keys,
				// single-thread queue, dontCheckExclusiveAccess false, and the source page size.
				dbMgr = new SQLiteDatabaseManager(fileName, _password, true, false, false, false, true, false, pageSize);
				bool isContinue = true;
				//Save all project provider changes to database file first, than backup
				if (null != progreccCallBack)
				{
					this.Commit(
						(proccessedCount, totalCount) =>
						{
							// With 3 of 4 providers committed: 3/4 * 70 = 52.5, truncated to 52.
							int percentCompleted = (int)(((float)proccessedCount / totalCount) * 70);
							isContinue = progreccCallBack(percentCompleted);
							return isContinue;
						});
				}
				else
				{
					this.Commit();
				}

				if (!isContinue)
				{
					throw new OperationCanceledException();
				}

				SQLiteBackupCallback callback = null;
				if (null != progreccCallBack)
				{
					callback = (source, sourceName, destination, destinationName, pages, remainingPages, totalPages, retry) =>
					{
						// With 200 total pages and 50 remaining: (150/200) * 29 = 21.75, truncated
						// to 21, reported as 91.
						int percentCompleted = (int)(((totalPages - (float)remainingPages)/totalPages) * 29);
						isContinue = progreccCallBack(percentCompleted + 70);
						return isContinue;
					};
				}

				SQLiteConnection dstDbMgrConn = null;
				// Captures the destination connection so the backup can run on the source queue
				// with it as the target.
				dbMgr.DatabaseQueue.ExecuteSync(conn => dstDbMgrConn = conn);

				this.DatabaseQueue.ExecuteSync(
					conn =>
					{
						if (null == conn)
						{
							return;
						}
						// A page count of -1 copies all remaining pages in one step; the callback
						// is null when no progress callback was given.
						conn.BackupDatabase(dstDbMgrConn, "main", "main", -1, callback, -1);
					});

				// The destination manager is disposed before the final report, so 100 is sent only
				// after the backup file is closed.
				dbMgr.Dispose();
				dbMgr = null;
				if (isContinue)
				{
					progreccCallBack?.Invoke(100);
				}
				else
				{
					throw new OperationCanceledException();
				}
			}
			catch (OperationCanceledException)
			{
				// Cancellation is not rethrown: the destination is closed, the partial file is
				// deleted if possible, and the method returns.
				dbMgr?.Dispose();
				//If not finished remove backup sqlite file
				try
				{
					System.IO.File.Delete(fileName);
				}
				catch
				{
				}
			}
			catch (SQLiteException e)
			{
				// Only SQLiteException is wrapped, after the destination is closed. Other failures
				// escape unchanged, and the partial file is not deleted.
				dbMgr?.Dispose();
				throw new DataIsNotAvailableException(null, e);
			}
		}

	    /// <summary>
	    /// Returns the database page size in bytes
	    /// </summary>
	    /// <returns>The page size in bytes</returns>
	    public int GetPageSize()
	    {
	        // Stays 0 if the queue hands back no connection; DatabaseQueue throws if the manager
	        // is disposed.
	        int val = 0;
			this.DatabaseQueue.ExecuteSync(
				conn =>
				{
					if (null == conn)
					{
						return;
					}
					using (var cmd = new SQLiteCommand("pragma page_size", conn))
					{
						val = cmd.ExecuteScalar().ToInt32();
					}
				});
            return val;
		}
		#endregion

		#region Notifications from UI thread

		/// <summary>
		/// Tells each open queue's command cache that the schema changed: the main and sync manager
		/// queues synchronously, the async and long-operation queues through the Async variant. A
		/// queue that was never opened, or is no ISQLiteCommandCache, is skipped.
		/// </summary>
		public void DatabaseSchemaChanged()
		{
			(_databaseQueue as ISQLiteCommandCache)?.DatabaseSchemaChanged();

			(_asyncPurpDbQueue as ISQLiteCommandCache)?.DatabaseSchemaChangedAsync();
			(_longOpDbQueue as ISQLiteCommandCache)?.DatabaseSchemaChangedAsync();
			(_syncManagerDbQueue as ISQLiteCommandCache)?.DatabaseSchemaChanged();
		}

		#endregion

		#region IDynamicFilterIdProviderFactory

		/// <summary>
		/// Explicit factory implementation with the same result as the public
		/// GetDynamicFilterIdProvider.
		/// </summary>
		IDynamicFilterIdProvider IDynamicFilterIdProviderFactory.GetDynamicFilterIdProvider()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("SQLiteDatabaseManager");
			}
			return _dynamicFilterIdProvider.Value;
		}
		#endregion

		#region Tracking database changes

		/// <summary>
		/// Installs the change-tracking tables and triggers, plus sync triggers when the sync
		/// tables exist, as one script. A second call while tracking does nothing, and the flag is
		/// set only after the script succeeded.
		/// </summary>
		public void StartTrackingDBChanges()
		{
			if (_trackingDBChanges)
			{
				return;
			}

			try
			{
				_databaseQueue.ExecuteSync(
					conn =>
					{
						if (null == conn)
						{
							return;
						}
						using (SQLiteCommand cmd = new SQLiteCommand(conn))
						{
							StringBuilder script = new StringBuilder(Resources.Compact_CreateTables);
							script.Append("\n");
							script.Append(Resources.Compact_CreateTriggers);
							if (SyncManager.IsDatabaseSyncTablesExist())
							{
								script.Append(Resources.Compact_CreateSyncTriggers);
							}
							cmd.CommandText = script.ToString();
							try
							{
								cmd.ExecuteNonQuery();
							}
							catch (Exception)
							{
								//Remove what could have been created before rethrowing
								script = new StringBuilder(Resources.Compact_DropTriggers);
								script.Append("\n");
								script.Append(Resources.Compact_DropTables);
								if (SyncManager.IsDatabaseSyncTablesExist())
								{
									script.Append(Resources.Compact_DropSyncTriggers);
								}
								cmd.CommandText = script.ToString();
								// The cleanup drops triggers before tables, the reverse of the
								// creation order.
								cmd.ExecuteNonQuery();
								throw;
							}
						}
					});
			}
			catch (Exception ex)
			{
				// Any failure, including one from the cleanup above, reaches the caller as
				// DataIsNotAvailableException.
				throw new DataIsNotAvailableException("", ex);
			}

			_trackingDBChanges = true;
		}

		/// <summary>
		/// Ends tracking: inside one managed transaction it optionally copies tracked changes into
		/// the journal and optionally into a new change macro command, then always drops the
		/// tracking objects in the finally block.
		/// </summary>
		public void StopTrackingDBChanges(bool writeChangesIntoJournal, bool writeChangesAsChangeCommand, string macroCommandTitle, string macroCommandDescription)
		{
			if (!_trackingDBChanges)
			{
				return;
			}

			try
			{
				// BeginTransaction commits pending provider changes first.
				using (IDQTransaction transaction = BeginTransaction())
				{
					// The journal copy happens only when a journal exists.
					if (writeChangesIntoJournal && JournalProvider.IsJournalExist())
					{
						JournalProvider.CopyChangesFromDBTrackedChanges();
					}

					if (writeChangesAsChangeCommand)
					{
						long changesCount = 0;
						try
						{
							_databaseQueue.ExecuteSync(
								conn =>
								{
									if (null == conn)
									{
										return;
									}
									using (SQLiteCommand countCmd = new SQLiteCommand("SELECT COUNT() FROM Compact_Changes", conn))
									{
										changesCount = countCmd.ExecuteScalar().ToInt64();
									}
									// With changes present, the tracking triggers are dropped
									// before anything else is written, so later writes in this
									// transaction are not captured by them.
									if (changesCount > 0)
									{
										using (SQLiteCommand dropCmd = new SQLiteCommand(Resources.Compact_DropTriggers, conn))
										{
											dropCmd.ExecuteNonQuery();
										}
									}
								});
						}
						catch (Exception ex)
						{
							throw new DataIsNotAvailableException("", ex);
						}

						if (changesCount > 0)
						{
							// Creates a macro command row with the caller's title and description;
							// its ID ties the copied change commands to it.
							long macroCommandId = GetChangeMacroCommandProvider().CreateObjectWithData(
								new Dictionary<string, object>
								{
									{ "Title", macroCommandTitle },
									{ "Description", macroCommandDescription }
								});
							_changeCommandProvider.Value.CopyChangesFromDBTrackedChanges(macroCommandId);
						}
					}

					transaction.Commit();
				}
			}
			finally
			{
				// Runs whether or not the transaction succeeded. If the drop script fails, the
				// flag stays true and the wrapped error replaces any exception already in flight.
				try
				{
					_databaseQueue.ExecuteSync(
						conn =>
						{
							if (null == conn)
							{
								return;
							}
							using (SQLiteCommand cmd = new SQLiteCommand(conn))
							{
								StringBuilder script = new StringBuilder();
								// Sync triggers are dropped first, then the tracking triggers,
								// then the tables.
								if (SyncManager.IsDatabaseSyncTablesExist())
								{
									script.Append(Resources.Compact_DropSyncTriggers);
								}
								script.Append(Resources.Compact_DropTriggers);
								script.Append("\n");
								script.Append(Resources.Compact_DropTables);
								cmd.CommandText = script.ToString();
								cmd.ExecuteNonQuery();
							}
						});
				}
				catch (Exception ex)
				{
					throw new DataIsNotAvailableException("", ex);
				}

				_trackingDBChanges = false;
			}
		}

		#endregion

		#region Fields
        /// <summary>
        /// True between a successful StartTrackingDBChanges and the end of StopTrackingDBChanges'
        /// cleanup.
        /// </summary>
        bool _trackingDBChanges = false;

		#region Database queues
		
		/// <summary>
		/// Lazy holders filled by the constructor; both Commit overloads test IsValueCreated on
		/// them so uncreated providers are skipped.
		/// </summary>
		Lazy<SQLitePersonProvider> _personProvider;
		Lazy<SQLiteFactProvider> _factProvider;
		Lazy<SQLiteFactTypeProvider> _factTypeProvider;
		Lazy<SQLiteMediaFileProvider> _mediaFileProvider;
		Lazy<SQLiteMediaLinkProvider> _mediaLinkProvider;
		Lazy<SQLiteMediaFileBookmarkProvider> _mediaFileBookmarkProvider;
		Lazy<SQLiteChildProvider> _childProvider;
		Lazy<SQLiteRelationshipProvider> _relationshipProvider;
		Lazy<SQLiteTaskProvider> _taskProvider;
		Lazy<SQLitePublicationProvider> _publicationProvider;
		Lazy<SQLiteNoteProvider> _noteProvider;
		Lazy<SQLiteCategoryProvider> _categoryProvider;
		Lazy<SQLiteCategoryLinkProvider> _categoryLinkProvider;
		Lazy<SQLiteMasterSourceProvider> _masterSourceProvider;
		Lazy<SQLiteSourceProvider> _sourceProvider;
		Lazy<SQLiteSourceLinkProvider> _sourceLinkProvider;
		Lazy<SQLiteHistoryListProvider> _historyListProvider;
		Lazy<SQLiteRepositoryProvider> _repositoryProvider;
		Lazy<SQLitePlaceProvider> _placeProvider;
		Lazy<SQLiteWebLinkProvider> _webLinkProvider;
		Lazy<SQLiteDeletedProvider> _deletedProvider;
		Lazy<SQLiteSettingsProvider> _settingsProvider;
		Lazy<SQLitePersonExternalProvider> _personExternalProvider;
		Lazy<SQLiteFamilySearchHintProvider> _familySearchHintProvider;
		Lazy<SQLiteFindMyPastHintProvider> _findMyPastHintProvider;
		Lazy<SQLiteDynamicFilterProvider> _dynamicFilterProvider;
		Lazy<SQLiteDynamicFilterItemProvider> _dynamicFilterItemProvider;
		/// <summary>
		/// The only provider Lazy replaced after construction, by RemoveDynamicFilterIdProvider.
		/// </summary>
		Lazy<SqLiteDynamicFilterIdProvider> _dynamicFilterIdProvider;
		SqLiteJournalProvider _journalProvider;
		FTM.Data.DF.DataObjectProvider.Journal.TreeVaultJournalProviderAdapter _treeVaultJournalProvider;
		Lazy<SQLiteSyncProvider> _syncProvider;
		Lazy<SQLiteUndoProvider> _undoProvider;
		Lazy<DataObjectProvider.ChangeCommand.SQLiteDeferredChangeCommandProvider> _changeCommandProvider;
		Lazy<SQLiteChangeMacroCommandProvider> _changeMacroCommandProvider;
		/// <summary>
		/// Set to null by Dispose after the created instance has been disposed.
		/// </summary>
		Lazy<SyncManager> _syncManager;
		Lazy<SQLiteMediaFileOriginalProvider> _mediaFileOriginalProvider;
		Lazy<SQLiteStickyNoteProvider> _stickyNoteProvider;
		Lazy<SQLiteCloudMediaProvider> _cloudMediaProvider;
		Lazy<SQLiteContactProvider> _contactProvider;
		Lazy<SQLiteContactDetailProvider> _contactDetailProvider;
		Lazy<SQLiteAWNodeProvider> _aWNodeProvider;
		Lazy<SQLiteAWNodeMediaProvider> _aWNodeMediaProvider;

		#endregion

		/// <summary>
		/// Holds instances of objects to perform finalization
		/// </summary>
		IList<ISQLDisposable> _sqlDisposableObjects;

		#endregion

		#region Synchronize database via SyncManager
		/// <summary>
		/// Compares this database with another file and writes the differences to a new JSON report
		/// in the temp folder. Returns the report path when at least one difference was found, the
		/// caller then owning the file; otherwise deletes it and returns null.
		/// </summary>
		[Obsolete("This method is obsolete and will be removed. Please use FTM.Data.SQLiteImpl.Sync.DatabaseSynchronizer")]
		public string CompareWithFile(string comparedFile, string password, IList<string> tablesToCompare, IList<string> skeepColumns,
				bool noteTableSkipZeroTextContent = false, bool compareOnlyFileNameOfMedia = true,
				System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
		{
			string reportFile = null;
			string path = System.IO.Path.Combine(
									System.IO.Path.GetTempPath(),
									(System.Guid.NewGuid().ToString("N") + GlobalStrings.DefaultReportExt));
			bool atLeastOneDiffPresents;
			using (var jdw = new JsonDiffsWriter(null, path))
			{
				this.DatabaseQueue.ExecuteSync(conn =>
				{
					if (null == conn)
					{
						return;
					}

					IList<string> syncTablesInRevVersion;
					bool hasSyncTables;
					// When the sync tables can be skipped, or there are none, Deleted and
					// Deleted_Detail are added to the skipped tables as well.
					if (SyncManager.IsSyncTablesCanBeSkipped(conn, out syncTablesInRevVersion, out hasSyncTables)
						|| !hasSyncTables)
					{
						//if sync table doesn't exist, Deleted and Deleted_Detail won't be compared
						if (null == syncTablesInRevVersion)
						{
							syncTablesInRevVersion = new List<string>();
						}
						syncTablesInRevVersion.Add("Deleted");
						syncTablesInRevVersion.Add("Deleted_Detail");
					}

					IList<long> notesWithZeroCharInText = noteTableSkipZeroTextContent ?
						CompareHelper.FindNotesWithZeroCharInText(conn) :
						null;
                    // Maps table name to column name to row IDs, case-insensitively: "note" to
                    // "notetext" to the IDs of notes with a zero character in their text, passed
                    // to the comparer as rows to ignore.
                    IDictionary<string, IDictionary<string, IList<long>>> ignoredTableRows = null;
                    if (null != notesWithZeroCharInText)
					{
						ignoredTableRows = new Dictionary<string, IDictionary<string, IList<long>>>(StringComparer.OrdinalIgnoreCase);
						Dictionary<string, IList<long>> rowsForNoteTable = new Dictionary<string, IList<long>>(StringComparer.OrdinalIgnoreCase);
						rowsForNoteTable["notetext"] = notesWithZeroCharInText;
						ignoredTableRows["note"] = rowsForNoteTable;
					}

					SQLiteDBComparer.Compare2(conn, comparedFile, password, jdw, tablesToCompare, syncTablesInRevVersion, skeepColumns,
						ignoredTableRows, compareOnlyFileNameOfMedia, ct);
				});
				// Read inside the using block while the writer is still open; the report file is
				// handled only after the writer is disposed.
				atLeastOneDiffPresents = jdw.AtLeastOneDiffPresents;
			}

			if (atLeastOneDiffPresents)
			{
				reportFile = path;
			}
			else
			{
				try
				{
					System.IO.File.Delete(path);
				}
				catch
				{
				}
				reportFile = null;

			}
			return reportFile;
		}

		#endregion

		public string DbPath => _dbPath;

		public IDisposable EnableWalMode()
		{
			IDisposable result = null;

			this.DatabaseQueue.ExecuteSync(conn =>
			{
				if (null == conn)
				{
					return;
				}

				using (var cmd = conn.CreateCommand())
				{
					cmd.CommandText = "PRAGMA journal_mode";
					var prevMode = cmd.ExecuteScalar() as string;

					cmd.CommandText = "PRAGMA journal_mode = WAL";
					if (string.Equals(cmd.ExecuteScalar() as string, "WAL", StringComparison.OrdinalIgnoreCase))
					{
						result = Disposable.Create(() =>
						{
							this.DatabaseQueue.ExecuteSync(c =>
							{
								if (null == c)
								{
									return;
								}

								using (var cmd2 = c.CreateCommand())
								{
									cmd2.CommandText = "PRAGMA journal_mode = " + prevMode;
									cmd2.ExecuteScalar();
								}
							});
						});
					}
				}
			});

			return result ?? Disposable.Empty;
		}

	    public void ThrowIfForeignKeyConstraintFailed(TableIndexes? tableIndex)
	    {
	        bool result = true;
	        try
	        {
	            // The command comes from the queue's command cache, so the main queue must
	            // implement ISQLiteCommandCache.
	            var commandCache = this.DatabaseQueue as ISQLiteCommandCache;
	            if (null == commandCache && null != this.DatabaseQueue)
	            {
	                throw new InvalidOperationException("Cannot perform database request. Current DatabaseQueue doesn't implement ISQLiteCommandCache interface.");
	            }

	            string tableName = null;
	            if (tableIndex.HasValue)
	            {
	                tableName = TableAndIndexAssociativity.GetTableName(tableIndex.Value);
	            }

                this.DatabaseQueue.ExecuteSync(conn =>
	            {
	                if (null == conn)
	                {
	                    return;
	                }
	                string selectCommand = string.IsNullOrEmpty(tableName) ? ("PRAGMA foreign_key_check") : ("PRAGMA foreign_key_check(" + tableName + ")");
	                using (var cacheSlot = commandCache.GetCommand(selectCommand))
	                {
	                    using (SQLiteDataReader reader = cacheSlot.Object.ExecuteReader())
	                    {
	                        // result stays true if the callback got no connection, so that case
	                        // passes.
	                        result = !reader.HasRows;
	                    }
                    }
	            });
	        }
	        catch (SQLiteException ex)
	        {
	            // Only SQLite errors are wrapped here; the result is checked after the callback
	            // returns.
	            throw new DataIsNotAvailableException("Failed to perform foreign key check.", ex);
	        }

	        if (!result)
	        {
	            throw new DataIsNotAvailableException("Foreign key check failed.");
	        }
	    }
	}
}
