using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using FTM.Data.DF.DataObjectProvider;
using FTM.Shared;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// Named string settings in the Setting table (ID, Name, StringValue, UID). The sync version is
    /// the setting "SyncVersion". While updates of "SyncVersion" or "LatestSyncUpdate" are
    /// suspended, values written to them are held back and the last one is written on resume.
    /// </summary>
    internal class SQLiteSettingsProvider : SQLiteDataObjectProvider, ISQLiteSettingsProvider
    {
        private const string SyncVersionName = "SyncVersion";
        private const string LatestSyncUpdateName = "LatestSyncUpdate";

        /// <summary>
        /// Suspend count per setting name; also guards _held.
        /// </summary>
        private readonly Dictionary<string, int> _suspended = new Dictionary<string, int>();
        private readonly Dictionary<string, string> _held = new Dictionary<string, string>();

        public SQLiteSettingsProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
        }

        public override string TableName => "Setting";

        protected override IDictionary<string, object> DefaultValues()
        {
            return new Dictionary<string, object> { { "Name", "" } };
        }

        /// <summary>
        /// When set, SetValue and RemoveValue change nothing.
        /// </summary>
        public bool IsDisabled { get; set; }

        /// <summary>
        /// When set, it is the sync version instead of the stored one.
        /// </summary>
        public long? CustomSyncVersion { get; set; }

        /// <summary>
        /// Raised when "LatestSyncUpdate" (a UTC file time) is written, with its time.
        /// </summary>
        public event EventHandler<EventArgs<DateTime>> LatestDateTimeLocalChanged;

        public long GetSyncVersion()
        {
            return GetSyncVersion(MainOperationQueue);
        }

        public long GetSyncVersion(IDatabaseQueue dbQueue)
        {
            return CustomSyncVersion ?? ParseVersion(ReadValues(dbQueue, SyncVersionName).FirstOrDefault());
        }

        /// <summary>
        /// The sync version held back while its updates are suspended, else the current one.
        /// </summary>
        public long GetLatestSyncVersion()
        {
            lock (_suspended)
            {
                if (_held.TryGetValue(SyncVersionName, out var held))
                    return ParseVersion(held);
            }
            return GetSyncVersion();
        }

        public bool TryGetValue(string name, out string value)
        {
            var values = ReadValues(MainOperationQueue, name);
            value = values.FirstOrDefault();
            return values.Count > 0;
        }

        public void SetValue(string name, string value)
        {
            if (IsDisabled)
                return;
            lock (_suspended)
            {
                if (_suspended.ContainsKey(name))
                {
                    _held[name] = value;
                    return;
                }
            }

            long id = GetObjectIDByFilter("Name = ?", name);
            if (id < 0)
            {
                CreateObjectWithData(new Dictionary<string, object> { { "Name", name }, { "StringValue", value } });
            }
            else
            {
                var setting = GetObject(id);
                setting["StringValue"] = value;
                setting.Save();
                Commit();
            }

            if (name == LatestSyncUpdateName && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long fileTime))
                LatestDateTimeLocalChanged?.Invoke(this, new EventArgs<DateTime>(DateTime.FromFileTimeUtc(fileTime)));
        }

        public void RemoveValue(string name)
        {
            if (IsDisabled)
                return;
            long id = GetObjectIDByFilter("Name = ?", name);
            if (id >= 0)
                RemoveObject(id);
        }

        public void SuspendUpdateSyncVersion() => Suspend(SyncVersionName);

        public void ResumeUpdateSyncVersion() => Resume(SyncVersionName);

        public void SuspendUpdateLatestSyncUpdate() => Suspend(LatestSyncUpdateName);

        public void ResumeUpdateLatestSyncUpdate() => Resume(LatestSyncUpdateName);

        private void Suspend(string name)
        {
            lock (_suspended)
                _suspended[name] = _suspended.GetValueOrDefault(name) + 1;
        }

        /// <summary>
        /// The last resume writes the value held back, if any.
        /// </summary>
        private void Resume(string name)
        {
            string value;
            lock (_suspended)
            {
                int count = _suspended.GetValueOrDefault(name) - 1;
                if (count > 0)
                {
                    _suspended[name] = count;
                    return;
                }
                _suspended.Remove(name);
                if (!_held.Remove(name, out value))
                    return;
            }
            SetValue(name, value);
        }

        /// <summary>
        /// The value of the named setting as a one-item list, empty when there is no such row.
        /// </summary>
        private IList<string> ReadValues(IDatabaseQueue queue, string name)
        {
            Commit();
            var values = new List<string>();
            RunQueryWithAction(r => values.Add(r.IsDBNull(0) ? null : Convert.ToString(r.GetValue(0), CultureInfo.InvariantCulture)),
                $"SELECT StringValue FROM {TableName} WHERE Name = ? LIMIT 1", queue, CancellationToken.None, name);
            return values;
        }

        private static long ParseVersion(string value)
        {
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long version) ? version : 0;
        }
    }
}
