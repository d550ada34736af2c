using Newtonsoft.Json;
using System;

namespace FTM.Data.DF
{
	/// <summary>
	/// Writes dates as Unix seconds. Reading throws, so this is for output only.
	/// </summary>
	public class DateTimeConverter : JsonConverter
	{
		// Check to make sure out Epoch's kind is Utc, because that's what we will be returning
		internal static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
		{
			if (value is DateTime dt)
            {
                long unixTime = ConvertToUnixTime(dt);
                serializer.Serialize(writer, unixTime);

            }
			else if (value is DateTimeOffset offset)
			{
                var diff = offset.Subtract(new DateTimeOffset(UnixEpoch));
                // Offsets are compared as instants, and the result is written as fractional
                // seconds without rounding.
                serializer.Serialize(writer, diff.TotalSeconds);
            }
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}

		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(DateTime) || objectType == typeof(DateTimeOffset);
		}

        public static long ConvertToUnixTime(DateTime dt)
        {
            // Rounds to the nearest second, with halves to even. Example: 2000-01-01 00:00 UTC
            // gives 946684800. A Local time is first turned into UTC.
            if (dt.Kind == DateTimeKind.Local)
                dt = dt.ToUniversalTime();
            return Convert.ToInt64(dt.Subtract(UnixEpoch).TotalSeconds);
        }

    }
}
