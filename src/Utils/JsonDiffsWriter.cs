/*
 * Records differences found between an original and a compared database as a JSON array, written
 * through a gzip stream into a new file. Each comparer callback becomes one object with six short
 * keys: record type, table, column, row id, original value and compared value. The type is 1 for
 * table absent, 2 for record counts, 3 for a row present on one side only, 4 for a differing
 * column value and 5 for column absent. The constructor opens the array and Dispose closes it and
 * the streams, so the file is complete only after Dispose. Row values go through a
 * ValuesDataConverter whose TableName is set before each table.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.IO.Compression;
using FTM.Shared.CloudSerialization;

namespace FTM.Data.DF.Utils {
    internal class JsonDiffsWriter : IDiffsWriter, IDisposable {
        public const string RecTypeName = "rt";

        public const string TableName = "tn";
        public const string ColumnName = "an";
        public const string RecordIDName = "rid";

        public const string OriginalValueName = "lv";
        public const string ComparedValueName = "rv";

        private string _destFileName;

        FileStream _fs;
        Rijndael _rijAlg;
        ICryptoTransform _encryptor;
        CryptoStream _csEncrypt;
        GZipStream _gzip;
        StreamWriter _sw;
        JsonTextWriter _jsonWriter;
        JsonSerializer _serializer;
        ValuesDataConverter _dataConveter;

        /// <summary>
        /// Every WriteRecord call sets this, so it tells whether any record went into the file.
        /// </summary>
        bool _atLeastOneDiff = false;

        public bool AtLeastOneDiffPresents => _atLeastOneDiff;

        public JsonDiffsWriter(Rijndael rijAlg, string destFileName) {
            _destFileName = destFileName;
            // FileMode.Create overwrites an existing file at that path.
            _fs = new FileStream(_destFileName, FileMode.Create);

            _rijAlg = rijAlg;
            // leaveOpen is true, so closing the gzip stream leaves _fs open; Dispose closes _fs
            // separately, and last.
            _gzip = new GZipStream(_fs, CompressionMode.Compress, true);
            _sw = new StreamWriter(_gzip);

            _jsonWriter = new JsonTextWriter(_sw);
            _serializer = new JsonSerializer();
            _dataConveter = new ValuesDataConverter(null);
            _serializer.Converters.Add(_dataConveter);
            _jsonWriter.WriteStartArray();
        }

        void Finish() {
            _jsonWriter.WriteEndArray();
        }

        /// <summary>
        /// Sections are not marked in the output; records from every section go into the one array.
        /// </summary>
        public void BeginSection(DiffSection section) {

        }

        public void EndSection() {

        }

        public void TableAbsent(string originalTableName, string comparedTableName) {
            WriteRecord(1, null, null, null, originalTableName, comparedTableName);
        }

        /// <summary>
        /// Counts go into lv and rv as text; for example, 120 and 118 become "120" and "118".
        /// </summary>
        public void TableRecordsCount(string tableName, long originalTableRecordsCount, long comparedTableRecordsCount) {
            WriteRecord(2, tableName, null, null, originalTableRecordsCount.ToString(), comparedTableRecordsCount.ToString());
        }

        public void TableUniqueRecords(string tableName, SQLiteDataReader sqlReader, bool isOriginal) {
            // Column names are read once per reader and interned, since the same names repeat as
            // dictionary keys for every row.
            var names = new string[sqlReader.FieldCount];
            int? idColumnIndex = null;
            for (var i = 0; i < sqlReader.FieldCount; i++) {
                var name = string.Intern(sqlReader.GetName(i));
                names[i] = name;
                // The match ignores case, and if several columns match, the last one wins.
                if (name.Equals("ID", StringComparison.OrdinalIgnoreCase))
                    idColumnIndex = i;
            }

            _dataConveter.TableName = tableName;

            var dict = new Dictionary<string, object>();
            while (sqlReader.Read()) {
                dict.Clear();
                long? id = null;
                for (var i = 0; i < sqlReader.FieldCount; i++) {
                    var name = names[i];
                    object value = null;
                    if (!sqlReader.IsDBNull(i)) {
                        value = sqlReader.GetValue(i);
                    }

                    if (idColumnIndex.HasValue && i == idColumnIndex)//save record ID to move it out from json!
                        id = value.ToNInt64();
                    // The dictionary holds every column, the ID column included. A DBNull value
                    // stays null, so it serializes as JSON null.
                    dict.Add(name, value);
                }

                var json = JsonConvert.SerializeObject(dict, _dataConveter);
                // The row JSON goes into lv for the original side and into rv for the compared
                // side, with the other left null.
                WriteRecord(3, tableName, null, id, isOriginal ? json : null, isOriginal ? null : json);
            }
        }

        public void ColumnAbsent(string tableName, IEnumerable<string> columnsNames, bool isOriginal) {
            foreach (var columnName in columnsNames) {
                // The column name fills both the an key and the value on the side that has the
                // column.
                WriteRecord(5, tableName, columnName, null, isOriginal ? columnName : null, isOriginal ? null : columnName);
            }
        }

        public void ColumnValueDifferent(string tableName, string columnName, SQLiteDataReader reader) {
            _dataConveter.TableName = tableName;
            // Reader columns are expected as row id, original value and compared value, in that
            // order.
            while (reader.Read()) {
                var rowId = reader.GetValue(0).ToInt64();
                var value = reader.GetValue(1);
                var originValue = _dataConveter.SerializeSingleValue(columnName, value, _serializer);
                value = reader.GetValue(2);
                var comparedValue = _dataConveter.SerializeSingleValue(columnName, value, _serializer);
                WriteRecord(4, tableName, columnName, rowId, originValue, comparedValue);
            }
        }

        public void WholeRowDifferent(string tableName, SQLiteDataReader reader) {
            throw new NotSupportedException();
        }

        public void OnError(Exception e) {
            throw new NotSupportedException();
        }

        #region IDisposable Support
        private bool _disposedValue = false; // Для определения избыточных вызовов

        /// <summary>
        /// Finish runs first so the array is closed before the writers flush. The streams are then
        /// released from the innermost outward, with the file last, so buffered compressed data
        /// reaches the file before it closes. _disposedValue keeps a second call from writing
        /// another closing bracket.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!_disposedValue) {
                if (disposing) {
                    Finish();

                    _jsonWriter?.Close();
                    _jsonWriter = null;

                    _sw?.Dispose();
                    _sw = null;

                    _gzip?.Dispose();
                    _gzip = null;

                    _csEncrypt?.Dispose();
                    _csEncrypt = null;

                    _encryptor?.Dispose();
                    _encryptor = null;

                    _rijAlg?.Dispose();
                    _rijAlg = null;

                    _fs?.Dispose();
                    _fs = null;
                }

                _disposedValue = true;
            }
        }

        public void Dispose() {
            // Не изменяйте этот код. Разместите код очистки выше в Dispose(bool disposing).
            Dispose(true);
        }
        #endregion

        /// <summary>
        /// Every record writes all six keys, with JSON null for the parts a record type doesn't
        /// use.
        /// </summary>
        void WriteRecord(int recordType, string tableName, string columnName, long? rowId,
            string originValue, string comparedValue) {
            _atLeastOneDiff = true;
            _jsonWriter.WriteStartObject();

            _jsonWriter.WritePropertyName(RecTypeName);
            _jsonWriter.WriteValue(recordType);

            _jsonWriter.WritePropertyName(TableName);
            _jsonWriter.WriteValue(tableName);

            _jsonWriter.WritePropertyName(ColumnName);
            _jsonWriter.WriteValue(columnName);

            _jsonWriter.WritePropertyName(RecordIDName);
            if (rowId.HasValue)
                _jsonWriter.WriteValue(rowId.Value);
            else
                _jsonWriter.WriteNull();

            _jsonWriter.WritePropertyName(OriginalValueName);
            _jsonWriter.WriteValue(originValue);

            _jsonWriter.WritePropertyName(ComparedValueName);
            _jsonWriter.WriteValue(comparedValue);

            _jsonWriter.WriteEndObject();
        }
    }
}
