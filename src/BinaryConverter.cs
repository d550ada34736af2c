/*
 * Lets JSON carry byte arrays as strings tagged with a "base64:" prefix, and turns such strings
 * back into byte arrays on read. Other strings, numbers, nulls, arrays and objects pass through
 * unchanged. Because CanConvert also accepts string and object, every member of those types goes
 * through ReadJson, which picks its path from the current token.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;


namespace FTM.Data.DF
{
    public class BinaryConverter : JsonConverter
    {
        private const string Base64 = "base64:";
        public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            if (value is byte[] buffer)
            {
                // Example: the bytes 1, 2, 3 are written as the string "base64:AQID".
                serializer.Serialize(writer, Base64 + Convert.ToBase64String(buffer), typeof(string));
            }
            else
            {
                writer.WriteValue(value);
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            if (reader.Value != null && reader.ValueType == typeof(string))
            {
                var str = reader.Value as string;
                if (str != null && str.StartsWith(Base64))
                {
                    // Only strings with the exact prefix are decoded. The text after the prefix
                    // must be valid base64, or Convert throws a FormatException.
                    return Convert.FromBase64String(str.Substring(Base64.Length));
                }
                else
                {
                    return str;
                }
            }
            else if (reader.TokenType == JsonToken.StartObject)
            {
                // An object token fills the given instance, or a new one made by the contract's
                // default creator for objectType.
                existingValue = existingValue ?? serializer.ContractResolver.ResolveContract(objectType).DefaultCreator();
                serializer.Populate(reader, existingValue);
                return existingValue;
            }
            else if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            else if (reader.TokenType == JsonToken.StartArray)
            {
                // Arrays come back as a loaded JToken rather than as a typed list.
                return JToken.Load(reader);
            }
            else
            {
                return reader.Value;
            }
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(byte[])
            || objectType == typeof(string)
            || objectType == typeof(object);
        }
    }
}
