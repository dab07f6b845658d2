/*
 * Converts objects to JSON text and back with DataContractJsonSerializer, going through an
 * in-memory stream and using UTF-8 in both directions; serialization turns failures into an empty
 * string, while deserialization lets them propagate.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Elravex.Utils.Extensions
{
    public static class JsonSerializerExtension
    {

        public static string SerializeToJsonString(this object objectToSerialize)
        {
            try
            {
                using (var stream = new MemoryStream())
                {
                    var ser = new DataContractJsonSerializer(objectToSerialize.GetType());

                    ser.WriteObject(stream, objectToSerialize);
                    // Rewinds the stream so the reader starts at the JSON that the serializer just
                    // wrote.
                    stream.Seek(0, SeekOrigin.Begin);
                    using (var sr = new StreamReader(stream, Encoding.UTF8))
                    {
                        var s = sr.ReadToEnd();
                        return s;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including a null argument whose GetType call throws, pauses an
                // attached debugger and then returns an empty string instead of an exception.
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Failures here are not caught, so malformed JSON or a null string throws to the caller.
        /// </summary>
        public static T Deserialize<T>(this string jsonString)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonString)))
            {
                var ser = new DataContractJsonSerializer(typeof(T));
                var res = (T)ser.ReadObject(stream);

                return res;
            }
        }
    }
}
