// Replaces FTM.Shared.CloudSerialization of the outside library FTM.Shared: a small working
// replacement with only the members Back end calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace FTM.Shared.CloudSerialization
{
    /// <summary>
    /// Writes and reads one row's values (a string-keyed dictionary) as a JSON object. Null,
    /// strings, integers (read back as long), doubles and booleans are plain JSON; byte arrays
    /// are "base64:" strings; Guid, DateTime, DateTimeOffset, decimal, non-finite doubles and
    /// strings starting with "base64:" are {"$t": type, "$v": text}, so they come back as written.
    /// </summary>
    public class ValuesDataConverter : JsonConverter
    {
        private const string Base64Prefix = "base64:";
        private const string TypeKey = "$t";
        private const string ValueKey = "$v";

        public ValuesDataConverter()
        {
        }

        public ValuesDataConverter(string tableName)
        {
            TableName = tableName;
        }

        /// <summary>The table the values belong to.</summary>
        public string TableName { get; set; }

        public override bool CanConvert(Type objectType)
        {
            return typeof(IDictionary<string, object>).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            foreach (var pair in (IDictionary<string, object>)value)
            {
                writer.WritePropertyName(pair.Key);
                WriteValue(writer, pair.Value, serializer);
            }
            writer.WriteEndObject();
        }

        /// <summary>One column's value as JSON text (e.g. "null", "12", "\"text\"").</summary>
        public string SerializeSingleValue(string column, object value, JsonSerializer serializer)
        {
            using var text = new StringWriter(CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(text))
                WriteValue(writer, value, serializer);
            return text.ToString();
        }

        private void WriteValue(JsonWriter writer, object value, JsonSerializer serializer)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    writer.WriteNull();
                    break;
                case string s when s.StartsWith(Base64Prefix, StringComparison.Ordinal):
                    WriteTyped(writer, "String", s);
                    break;
                case string s:
                    writer.WriteValue(s);
                    break;
                case bool b:
                    writer.WriteValue(b);
                    break;
                case byte[] bytes:
                    writer.WriteValue(Base64Prefix + Convert.ToBase64String(bytes));
                    break;
                case double d when !double.IsFinite(d):
                    WriteTyped(writer, "Double", d.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case double _:
                case float _:
                    writer.WriteValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    break;
                case decimal m:
                    WriteTyped(writer, "Decimal", m.ToString(CultureInfo.InvariantCulture));
                    break;
                case Guid g:
                    WriteTyped(writer, "Guid", g.ToString("D"));
                    break;
                case DateTime dt:
                    WriteTyped(writer, "DateTime", dt.ToString("o", CultureInfo.InvariantCulture));
                    break;
                case DateTimeOffset dto:
                    WriteTyped(writer, "DateTimeOffset", dto.ToString("o", CultureInfo.InvariantCulture));
                    break;
                case ulong u:
                    writer.WriteValue(u);
                    break;
                case Enum _:
                case sbyte _:
                case byte _:
                case short _:
                case ushort _:
                case int _:
                case uint _:
                case long _:
                    writer.WriteValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    break;
                case IDictionary<string, object> _:
                    WriteJson(writer, value, serializer);
                    break;
                default:
                    serializer.Serialize(writer, value);
                    break;
            }
        }

        private static void WriteTyped(JsonWriter writer, string type, string text)
        {
            writer.WriteStartObject();
            writer.WritePropertyName(TypeKey);
            writer.WriteValue(type);
            writer.WritePropertyName(ValueKey);
            writer.WriteValue(text);
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            var dict = existingValue as IDictionary<string, object>
                ?? (objectType.IsAssignableFrom(typeof(Dictionary<string, object>))
                    ? new Dictionary<string, object>()
                    : (IDictionary<string, object>)Activator.CreateInstance(objectType));
            // Date-like strings must stay strings.
            var dateParseHandling = reader.DateParseHandling;
            reader.DateParseHandling = DateParseHandling.None;
            try
            {
                ReadObject(reader, dict, serializer);
            }
            finally
            {
                reader.DateParseHandling = dateParseHandling;
            }
            return dict;
        }

        /// <summary>Reader on StartObject; leaves it on the matching EndObject.</summary>
        private static object ReadObject(JsonReader reader, IDictionary<string, object> dict, JsonSerializer serializer)
        {
            reader.Read();
            if (dict == null && reader.TokenType == JsonToken.PropertyName && (string)reader.Value == TypeKey)
            {
                var type = reader.ReadAsString();
                reader.Read();
                var text = reader.ReadAsString();
                reader.Read();
                return FromTyped(type, text);
            }
            dict = dict ?? new Dictionary<string, object>();
            for (; reader.TokenType != JsonToken.EndObject; reader.Read())
            {
                if (reader.TokenType != JsonToken.PropertyName)
                    continue;
                var name = (string)reader.Value;
                reader.Read();
                dict[name] = ReadValue(reader, serializer);
            }
            return dict;
        }

        private static object ReadValue(JsonReader reader, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                case JsonToken.Undefined:
                    return null;
                case JsonToken.String:
                    var s = (string)reader.Value;
                    return s.StartsWith(Base64Prefix, StringComparison.Ordinal)
                        ? Convert.FromBase64String(s.Substring(Base64Prefix.Length))
                        : s;
                case JsonToken.StartObject:
                    return ReadObject(reader, null, serializer);
                case JsonToken.StartArray:
                    return serializer.Deserialize(reader);
                default:
                    // Integer (long), Float (double), Boolean.
                    return reader.Value;
            }
        }

        private static object FromTyped(string type, string text)
        {
            var culture = CultureInfo.InvariantCulture;
            switch (type)
            {
                case "String": return text;
                case "Double": return double.Parse(text, culture);
                case "Decimal": return decimal.Parse(text, culture);
                case "Guid": return Guid.Parse(text);
                case "DateTime": return DateTime.Parse(text, culture, DateTimeStyles.RoundtripKind);
                case "DateTimeOffset": return DateTimeOffset.Parse(text, culture, DateTimeStyles.RoundtripKind);
                default: throw new JsonSerializationException($"Unknown value type {type}");
            }
        }
    }

    public static class GuidCloudSerializer
    {
        /// <summary>The Guid as lowercase "D" text (as Guid.ToString() writes it).</summary>
        public static string ToCrossPlatformString(Guid guid) => guid.ToString("D");
    }
}
