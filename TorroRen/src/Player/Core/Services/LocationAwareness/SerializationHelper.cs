/*
 * Converts objects to and from XML strings with DataContractSerializer. Serialize writes the
 * object's runtime type into a StringWriter. Deserialize reads a string back as a requested type,
 * and the generic overload casts the result of the Type-based one.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Player.Core.Services.LocationAwareness
{
    public static class SerializationHelper
    {
        public static string Serialize(object target)
        {
            using (var sw = new StringWriter())
            using (var writer = new XmlTextWriter(sw))
            {
                // The contract comes from the runtime type, so a null target throws here before
                // anything is written.
                var serializer = new DataContractSerializer(target.GetType());
                serializer.WriteObject(writer, target);

                return sw.ToString();
            }
        }

        public static T Deserialize<T>(string targetString)
        {
            return (T) Deserialize(typeof(T), targetString);
        }

        public static object Deserialize(System.Type type, string targetString)
        {
            // Null or empty input returns null instead of a parse error. Through Deserialize<T>
            // with a value type T, the cast of that null then throws.
            if (string.IsNullOrEmpty(targetString))
            {
                return null;
            }

            using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(targetString)))
            using (var reader = XmlDictionaryReader.CreateTextReader(memoryStream, new XmlDictionaryReaderQuotas()))
            {
                var deserializer = new DataContractSerializer(type);
                return deserializer.ReadObject(reader);
            }
        }
    }
}
