/*
 * Converts a record's column values to and from JSON. The table-aware overloads borrow a
 * ValuesDataConverter from the shared pool, set its table name, and return it in finally even when
 * Json.NET throws. The overload without a table name uses default Json.NET settings. The paging
 * constants drive the reading of large change ranges.
 */
namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider;

using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;

using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Shared;
using FTM.Shared.CloudSerialization;
using FTM.Shared.Disposables;
using FTM.Data.DF.Utils;

using Newtonsoft.Json;

partial class SqLiteJournalProvider {

	/// <summary>
	/// A change range is paged once its count reaches the threshold; it is then read in pages of
	/// JournalPaginationPageSize rows.
	/// </summary>
	private const int JournalPaginationThreshold = 50000;
	private const int JournalPaginationPageSize = 20000;

	internal Dictionary<string, object> DeserializeDictionary(string tableName, string json)
	{
		ValuesDataConverter valuesDataConverter = _valuesDataConverterPool.GetObject();
		valuesDataConverter.TableName = tableName;
		try {
			return JsonConvert.DeserializeObject<Dictionary<string, object>>(json, valuesDataConverter);
		} finally {
			_valuesDataConverterPool.PutObject(valuesDataConverter);
		}
	}

	internal string SerializeDictionary(string tableName, IDictionary<string, object> dict)
	{
		// A null dictionary is serialized as an empty JSON object.
		if (dict == null)
		{
			dict = new Dictionary<string, object>();
		}
		ValuesDataConverter valuesDataConverter = _valuesDataConverterPool.GetObject();
		valuesDataConverter.TableName = tableName;
		try {
			return JsonConvert.SerializeObject(dict, valuesDataConverter);
		} finally {
			_valuesDataConverterPool.PutObject(valuesDataConverter);
		}
	}

	internal string SerializeDictionary(IDictionary<string, object> dict)
	{		
		if (dict == null)
		{
			dict = new Dictionary<string, object>();
		}
		return JsonConvert.SerializeObject(dict);
	}
}
