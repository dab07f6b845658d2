/*
 * Json.NET converter for date strings in the form "ddd MMM dd HH:mm:ss zzz yyyy", for example "Tue
 * May 31 17:46:55 +08:00 2011". Reading parses with invariant culture and returns a DateTime or
 * DateTimeOffset to match the target type. Writing converts the value to UTC first, so the offset
 * written is +00:00.
 */
using System;
using Newtonsoft.Json;
using System.Globalization;

namespace Elravex.Social.Weibo
{
    public class WeiboDateTimeConverter : Newtonsoft.Json.Converters.DateTimeConverterBase
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Only JSON string tokens are accepted; numbers, null and any other token throw.
            if (reader.TokenType != JsonToken.String)
            {
                throw new Exception(String.Format(CultureInfo.InvariantCulture, "Unexpected token parsing date. Expected Integer, got {0}.", reader.TokenType));
            }

            string text = (string)reader.Value;
            CultureInfo provider = CultureInfo.InvariantCulture;
            // Day and month names must be English because the culture is invariant, and text that
            // does not match exactly throws FormatException. The offset is applied during parsing,
            // so the result is the local time of the same instant.
            DateTime time = DateTime.ParseExact(text, "ddd MMM dd HH:mm:ss zzz yyyy", provider);
            if (objectType == typeof(DateTimeOffset))
            {
                // The offset is built from the parsed local time, so it carries the machine's
                // local offset, not the offset that was in the text.
                return new DateTimeOffset(time);
            }

            return time;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            string s;

            if (value is DateTime)
            {
                DateTime time = (DateTime)value;
                // Written in UTC; zzz of a UTC time gives +00:00.
                s = time.ToUniversalTime().ToString("ddd MMM dd HH:mm:ss zzz yyyy", CultureInfo.InvariantCulture);
            }
            else
            {
                // Any value that is not a DateTime is cast to DateTimeOffset here, so other types
                // throw InvalidCastException.
                DateTimeOffset time = (DateTimeOffset)value;
                s = time.ToUniversalTime().ToString("ddd MMM dd HH:mm:ss zzz yyyy", CultureInfo.InvariantCulture);
            }
            writer.WriteValue(s);
        }
    }
}
