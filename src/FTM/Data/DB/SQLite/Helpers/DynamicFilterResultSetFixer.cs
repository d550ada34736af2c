/*
 * Runs a caller-supplied SQL script on the caller's transaction, but only when the
 * DynamicFilterResultSet table reports foreign keys.
 */
using FTM.Shared.Logging;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite.Helpers
{
	internal class DynamicFilterResultSetFixer
	{
		public static void FixDynamicFilterResultSet(SQLiteTransaction transaction, SQLiteConnection connection, string fixerScript)
		{
			var hasForeignKey = CheckTableHasForeignKey(connection, "DynamicFilterResultSet");

			if (hasForeignKey)
			{
				using (var cmd = connection.CreateCommand())
				{
					cmd.Transaction = transaction;

					cmd.CommandText = fixerScript;
					cmd.ExecuteNonQuery();
				}
			}
		}

		public static bool CheckTableHasForeignKey(SQLiteConnection connection, string tableName)
		{
			bool hasForeignKey = false;
			try
			{
				using (var cmd = connection.CreateCommand())
				{
					cmd.CommandText = "PRAGMA foreign_key_list(\"" + tableName.Replace("\"", "\"\"") + "\")";
					var value = cmd.ExecuteScalar();
					if (value != null && value != System.DBNull.Value)
					{
						hasForeignKey = true;
					}
				}
			}
			catch
			{
			}
			return hasForeignKey;
		}
	}
}
