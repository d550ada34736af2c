/*
 * Static helpers that create, fill, drop and check for the PersonPrivacy table and its triggers,
 * running SQL held in resource strings on a given connection. The constructor ignores its database
 * manager and stores nothing. CreateTableAndTriggers, DropTableAndTriggers and CreateAndFillTable
 * open and commit a transaction of their own, while CreateTable, CreateTriggers and FillTheTable
 * run in whatever transaction the connection already has.
 */
using System.Data.SQLite;
using FTM.Data.DF.Properties;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.Cloud
{
	/// <summary>
	/// Класс SQLitePersonPrivacyProvider
	/// Технологичесая таблица PersonPrivacy
	/// Синхронизация настроек конфиденциальности персоны между вариантами древа 
	/// </summary>
	internal class SQLitePersonPrivacyProvider
	{
		#region Constants

		public const string cTableName = "PersonPrivacy";

		#endregion

		#region Constructors
		public SQLitePersonPrivacyProvider(ISQLiteDatabaseManager databaseManager)
		{
		}
		#endregion

		#region Static methods

		/// <summary>
		/// The table is created before its triggers, because SQLite needs a table to exist before a
		/// trigger can be defined on it.
		/// </summary>
		private static void CreateTableAndTriggers(SQLiteConnection conn)
		{
			if (null == conn)
			{
				return;
			}
			using (SQLiteTransaction trans = conn.BeginTransaction())
			{
				using (SQLiteCommand command = conn.CreateCommand())
				{
					command.CommandText = Resources.PersonPrivacy_CreateTable;
					command.ExecuteNonQuery();
					command.CommandText = Resources.PersonPrivacy_CreateTriggers;
					command.ExecuteNonQuery();
				}
				trans.Commit();
			}
		}

		public static void CreateTable(SQLiteConnection conn)
		{
			if (null == conn)
			{
				return;
			}
			using (SQLiteCommand command = conn.CreateCommand())
			{
				command.CommandText = Resources.PersonPrivacy_CreateTable;
				command.ExecuteNonQuery();
			}
		}

		public static void CreateTriggers(SQLiteConnection conn)
		{
			if (null == conn)
			{
				return;
			}
			using (SQLiteCommand command = conn.CreateCommand())
			{
				command.CommandText = Resources.PersonPrivacy_CreateTriggers;
				command.ExecuteNonQuery();
				// The select runs as a non-query, so its rows are discarded; it fails only if
				// PersonPrivacy is missing.
				command.CommandText = @"select 1 from PersonPrivacy";
				command.ExecuteNonQuery();
			}
		}

		public static void DropTableAndTriggers(SQLiteConnection conn)
		{
			if (null == conn)
			{
				return;
			}
			// Triggers are dropped before the table; disposing the transaction without reaching
			// Commit rolls back both statements.
			using (SQLiteTransaction trans = conn.BeginTransaction())
			{
				using (SQLiteCommand command = conn.CreateCommand())
				{
					command.CommandText = Resources.PersonPrivacy_DropTriggers; ;
					command.ExecuteNonQuery();
					command.CommandText = Resources.PersonPrivacy_DropTable;
					command.ExecuteNonQuery();
				}
				trans.Commit();
			}
		}

		public static void CreateAndFillTable(SQLiteConnection conn)
		{
			if (null == conn)
			{
				return;
			}
			using (SQLiteTransaction trans = conn.BeginTransaction())
			{
				// Table and triggers are created before the initial copy so the copy has a target.
				CreateTableAndTriggers(conn);
				FillTheTable(conn);
				trans.Commit();
			}
		}

		/// <summary>
		/// A null conn throws NullReferenceException from CreateCommand.
		/// </summary>
		public static void FillTheTable(SQLiteConnection conn)
		{
			using (SQLiteCommand command = conn.CreateCommand())
			{
				command.CommandText = Resources.PersonPrivacy_InitialCopy;
				command.ExecuteNonQuery();
			}
		}

		public static bool IsTableExist(SQLiteConnection conn)
		{
			bool result = SQLiteHelpers.IsTableExist(conn, cTableName, false);
			return result;
		}
		#endregion
	}
}
