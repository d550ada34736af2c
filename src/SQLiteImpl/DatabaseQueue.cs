using System;
using System.Data.SQLite;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace FTM.Data.DF.SQLiteImpl
{
	/// <summary>
	/// The threaded queue the manager and the small databases open their connections through: one
	/// worker thread owns the connection (see ThreadDatabaseQueue). Also builds the connection
	/// strings every queue uses.
	/// </summary>
	internal class DatabaseQueue : ThreadDatabaseQueue
	{
		public DatabaseQueue(string dbPath, string password, bool foreignkeys = true, bool createNewIfAbsend = true,
			bool isReadOnly = false, int? requiredPageSize = null)
			: base(dbPath, password, foreignkeys, createNewIfAbsend, isReadOnly, requiredPageSize)
		{
		}

		/// <summary>
		/// Busy timeout of the queue's connection, in seconds.
		/// </summary>
		public int ConnectionDefaultTimeout
		{
			set { ExecuteSync(conn => conn.DefaultTimeout = value); }
		}

		/// <summary>
		/// A null path opens an in-memory database. A missing file is created only when
		/// createNewIfAbsend is true.
		/// </summary>
		public static string GetConnectionString(string dbPath, string password, bool foreignkeys, bool createNewIfAbsend,
			bool readOnly, SQLiteJournalModeEnum journalMode, bool disableConnectionPooling)
		{
			var builder = new SQLiteConnectionStringBuilder
			{
				DataSource = dbPath ?? ":memory:",
				ForeignKeys = foreignkeys,
				FailIfMissing = !createNewIfAbsend,
				ReadOnly = readOnly,
				JournalMode = journalMode,
				Pooling = !disableConnectionPooling,
				DateTimeFormat = SQLiteDateFormats.UnixEpoch,
				DateTimeKind = DateTimeKind.Utc
			};
			if (!string.IsNullOrEmpty(password))
				builder.Password = password;
			return builder.ConnectionString;
		}

		/// <summary>
		/// Waits on a handle that another object owns, without taking over its lifetime.
		/// </summary>
		public static bool WaitForSingleObject(SafeWaitHandle handle, int milliseconds)
		{
			return new BorrowedWaitHandle { SafeWaitHandle = handle }.WaitOne(milliseconds);
		}

		private sealed class BorrowedWaitHandle : WaitHandle
		{
		}

		/// <summary>
		/// System.Data.SQLite loads the native library "e_sqlite3"; the SQLite build with encryption
		/// that ships with this library is named sqlite3mc.
		/// </summary>
		[ModuleInitializer]
		internal static void MapNativeSQLiteLibrary()
		{
			NativeLibrary.SetDllImportResolver(typeof(SQLiteConnection).Assembly, (name, assembly, searchPath) =>
				name == "e_sqlite3" && NativeLibrary.TryLoad("sqlite3mc", assembly, searchPath, out IntPtr handle) ? handle : IntPtr.Zero);
		}
	}
}
