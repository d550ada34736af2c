/*
 * Provides the SQLite provider for the DnaMatch table. It supplies the base provider with the
 * table name and with column defaults: zero for the numeric columns and an empty string for
 * MatchPersonName and MatchKitID.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Data.DF.DataObjectProvider;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
  internal class SQLiteDnaMatchProvider : SQLiteDataObjectProvider, IDnaMatchProvider
  {
    public SQLiteDnaMatchProvider(ISQLiteDatabaseManager databaseManager)
      : base(databaseManager)
    {
    }

    public override string TableName => "DnaMatch";

    /// <summary>
    /// Builds a new dictionary on each call, so a caller that changes the returned defaults cannot
    /// affect the defaults a later call returns.
    /// </summary>
    protected override IDictionary<string, object> DefaultValues()
    {
      return new Dictionary<string, object>()
      {
        {
          "DnaFactID",
          (object) 0
        },
        {
          "MatchPersonName",
          (object) string.Empty
        },
        {
          "Centimorgans",
          (object) 0
        },
        {
          "Confidence",
          (object) 0
        },
        {
          "MatchKitID",
          (object) string.Empty
        },
        {
          "Meiosis",
          (object) 0
        },
        {
          "SharedSegments",
          (object) 0
        }
      };
    }
  }
}
