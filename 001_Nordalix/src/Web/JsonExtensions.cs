/*
 * Provides object-to-JSON and JSON-to-object helpers built on DataContractJsonSerializer, exposed
 * as extension methods on object and string. ToJson goes through ToJsonStream, which serializes
 * into a rewound MemoryStream whose UTF-8 bytes are then decoded as UTF-8. FromJsonString
 * and FromJson both go through Deserialize, which encodes the text as UTF-16 before handing it to
 * the serializer. The serialized types must be ones DataContractJsonSerializer accepts.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Nordalix.Web
{
    /// <summary>
    /// JSON serialization and deserialization extension methods for string and object
    /// </summary>
    public static class JsonExtensions
    {
        private static string ToJsonStringInternal(object value)
        {
            string result;
            // The stream is disposed here once its bytes have been copied out by ToArray.
            using (System.IO.MemoryStream stream = value.ToJsonStream())
            {
                result = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
            return result;
        }

        private static System.IO.MemoryStream ToJsonStreamInternal(object value)
        {
            // The serializer is built from the runtime type, so a null value throws a
            // NullReferenceException before anything is written.
            var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(value.GetType());
            var stream = new MemoryStream();
            serializer.WriteObject(stream, value);
            // The stream is rewound so the caller reads from the first byte. The caller owns the
            // returned stream and must dispose it.
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            return stream;
        }


        /// <summary>
        /// Serializes the specified object to a JSON string.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static string ToJson(this object value)
        {
            return ToJsonStringInternal(value);
        }

        /// <summary>
        /// Serializes the specified object to a JSON stream.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static System.IO.MemoryStream ToJsonStream(this object value)
        {
            return ToJsonStreamInternal(value);
        }

        private static object Deserialize(string json, Type type)
        {
            var serializer = new DataContractJsonSerializer(type);
            object result;
            // The text is turned into UTF-16 bytes (Encoding.Unicode) before the serializer reads
            // it.
            using (System.IO.MemoryStream ms = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(json)))
            {
                result = serializer.ReadObject(ms);
            }
            return result;
        }

        /// <summary>
        /// Deserializes the specified JSON string into an object of type T.
        /// </summary>
        /// <typeparam name="T">The type of object expected.</typeparam>
        /// <param name="json">The JSON string.</param>
        /// <returns></returns>
        public static T FromJsonString<T>(this string json)
            where T : class
        {
            // If the deserialized object is not a T, the `as` cast returns null instead of
            // throwing.
            return Deserialize(json, typeof(T)) as T;
        }

        /// <summary>
        /// Deserializes the specified JSON string into an object of the given type.
        /// </summary>
        /// <param name="json">The JSON string.</param>
        /// <param name="type">The type expected.</param>
        /// <returns></returns>
        public static object FromJson(this string json, Type type)
        {
            // A null type makes the JSON be read as a string.
            return Deserialize(json, type ?? typeof(string));
        }
    }
}
