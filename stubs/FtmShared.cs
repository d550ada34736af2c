// Replaces the outside library FTM.Shared (root namespace): a small working replacement
// with only the members Back end calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace FTM.Shared
{
    /// <summary>
    /// Event whose BeginInvoke raises it on the thread pool.
    /// </summary>
    public class AsyncEvent<T>
    {
        public event EventHandler<T> Event;

        public void BeginInvoke(object sender, T arg)
        {
            var handler = Event;
            if (handler != null)
                Task.Run(() => handler(sender, arg));
        }
    }

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    /// <summary>
    /// Reuses objects made by the factory; GetObject makes a new one when the pool is empty.
    /// </summary>
    public class ObjectsPool<T>
    {
        private readonly Func<T> _factory;
        private readonly ConcurrentBag<T> _objects = new ConcurrentBag<T>();

        public ObjectsPool(Func<T> factory)
        {
            _factory = factory;
        }

        public T GetObject() => _objects.TryTake(out var obj) ? obj : _factory();

        public void PutObject(T obj) => _objects.Add(obj);
    }

    public class DateTimeProvider
    {
        public static DateTimeProvider Instance { get; set; } = new DateTimeProvider();

        public virtual DateTime CurrentUTC => DateTime.UtcNow;
    }

    /// <summary>
    /// Which media files a media query keeps: All keeps every file, None only the image files.
    /// </summary>
    public enum MediaFileFilter
    {
        None,
        All
    }

    /// <summary>
    /// Options of the quick duplicate search over people.
    /// </summary>
    public class QuickSearchParameters
    {
        public string SurnamePrefix { get; set; }
        /// <summary>IDs of the people to check; empty or null checks everyone.</summary>
        public List<long> Individuals { get; set; }
        public bool UseSoundex { get; set; }
        public bool CompareBirthDates { get; set; }
        public uint BirthYearDelta { get; set; }
        public bool CompareBirthPlaces { get; set; }
        public bool CompareDeathDates { get; set; }
        public uint DeathYearDelta { get; set; }
        public bool CompareDeathPlaces { get; set; }
    }

    public static class ChangeMacroCommandCount
    {
        /// <summary>Undo history length used when the setting is missing or not a number.</summary>
        public const int DefaultMaxCount = 100;

        public static int ParseChangeMacroCommandMaxCount(string value)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)
                ? count
                : DefaultMaxCount;
        }
    }

    /// <summary>
    /// Names of the built-in tags (media folders) and other default names.
    /// </summary>
    public static class GlobalStrings
    {
        public const string Cemetery = "Cemetery";
        public const string Census = "Census";
        public const string Documents = "Documents";
        public const string Photos = "Photos";
        public const string Video = "Video";
        public const string Audio = "Audio";
        public const string VitalRecords = "Vital Records";
        public const string Other = "Other";
        public const string Stories = "Stories";
        public const string AlbumWALKTalkies = "Talkies";
        public const string DefaultReportExt = ".json";
        public const string DefaultWatermark = "Default";
    }

    /// <summary>
    /// Objects to bytes and back as UTF-8 JSON.
    /// </summary>
    public static class SerializationUtils
    {
        public static byte[] SerializeToBytes<T>(T value, JsonSerializerSettings settings = null)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, settings));
        }

        public static T Deserialize<T>(byte[] data, JsonSerializerSettings settings = null)
        {
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data), settings);
        }
    }

    public static class Utils
    {
        /// <summary>
        /// Base address of the online service used for media links. Null by default: nothing
        /// calls out unless a host program sets it.
        /// </summary>
        public static string ApiUrl { get; set; }

        /// <summary>Settings that are per machine or bookkeeping; they are not journaled.</summary>
        private static readonly HashSet<string> SettingsIgnoredInJournal = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LastFileLocationURI", "LastMachine", "LastTreeVaultLogin", "LatestSyncUpdate", "SyncVersion",
            "TotalMediaSize", "TotalMediaSizeValidityFlag"
        };

        public static bool IsSettingShouldBeIgnoredInJournal(string name)
        {
            return name != null && SettingsIgnoredInJournal.Contains(name);
        }

        /// <summary>The per-user settings folder, created when missing.</summary>
        public static string GetAppUserSettingsRootPath()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.Create), "BackEnd");
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
