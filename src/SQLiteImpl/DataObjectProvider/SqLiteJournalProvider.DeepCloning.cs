/*
 * Holds the pool of ValuesDataConverter objects that the table-aware SerializeDictionary and
 * DeserializeDictionary borrow, set to a table name and return after each call.
 */
namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider;

using System.Data.Common;
using System.Data.SQLite;

using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Shared;
using FTM.Shared.CloudSerialization;
using FTM.Shared.Disposables;
using FTM.Data.DF.Utils;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.Cloud;

partial class SqLiteJournalProvider {

	#region Global serializer

	private ObjectsPool<ValuesDataConverter> _valuesDataConverterPool;

	#endregion // Global serializer

}
