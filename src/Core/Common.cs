/*
 * Small shared helpers: XML serialization both ways through XmlSerializer, resolving configured
 * paths against the program folder, and Base64 text encoding; EventType names the four engine
 * actions.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Core
{
    public enum EventType
    {
        Search,
        Room,
        Book,
        Cancel
    }

    public static class Common
    {
        public static string Serialize(object value)
        {
            using (StringWriter writer = new StringWriter())
            {
                // value must not be null, since its runtime type picks the serializer;
                // StringWriter makes the declaration say utf-16.
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }

        /// <summary>
        /// The path that an appSettings key names, taken from the program's folder when relative.
        /// </summary>
        internal static string SettingPath(string key)
        {
            // A missing key yields the base folder itself, and an absolute setting replaces the
            // base entirely.
            return Path.Combine(AppContext.BaseDirectory, ConfigurationManager.AppSettings[key] ?? "");
        }
    }

    public class SerializeDeserialize<T>
    {
        public T DeserializeData(string xml)
        {
            using (StringReader reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }

    public static class EncryptDecryptData
    {
        public static string Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }
}
