/*
 * Converts objects to and from UTF-8 JSON as bytes or strings through DataContractJsonSerializer.
 * The string forms only wrap the byte forms, and each call builds a fresh serializer for T.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace GalnoNo.Common
{
    // JSON over DataContractJsonSerializer, so the project needs no
    // System.Web.Extensions assembly.
    public static class Json
    {
        public static byte[] ToBytes<T>(T obj)
        {
            // The simple dictionary format writes a dictionary as a plain JSON object keyed by its
            // entries, instead of as a list of key/value pairs.
            var ser = new DataContractJsonSerializer(typeof(T),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, obj);
                return ms.ToArray();
            }
        }

        public static string ToString<T>(T obj)
        {
            return Encoding.UTF8.GetString(ToBytes(obj));
        }

        public static T FromBytes<T>(byte[] data)
        {
            var ser = new DataContractJsonSerializer(typeof(T),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var ms = new MemoryStream(data))
                return (T)ser.ReadObject(ms);
        }

        public static T FromString<T>(string s)
        {
            return FromBytes<T>(Encoding.UTF8.GetBytes(s));
        }
    }
}
