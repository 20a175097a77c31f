/*
 * Converts objects to and from XML strings with DataContractSerializer; BaseExtensionService uses
 * it for request and response payloads.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Elnero.Splash.Player.Extension {
  public static class SerializationHelper {
    public static string Serialize(object target) {
      using (var stringWriter = new StringWriter()) {
        using (var xmlWriter = new XmlTextWriter(stringWriter)) {
          // The serializer is built for the runtime type of target, so a null target throws.
          new DataContractSerializer(target.GetType()).WriteObject(xmlWriter, target);
          return stringWriter.ToString();
        }
      }
    }

    public static T Deserialize<T>(string targetString) {
      return (T)Deserialize(typeof(T), targetString);
    }

    public static object Deserialize(Type type, string targetString) {
      if (String.IsNullOrEmpty(targetString)) {
        // A null or empty string gives null; for a value type T, the cast in Deserialize<T> then
        // throws.
        return null;
      }

      using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(targetString))) {
        // Max quotas lift the reader's limits on size and depth.
        using (var reader = XmlDictionaryReader.CreateTextReader(stream, XmlDictionaryReaderQuotas.Max)) {
          return new DataContractSerializer(type).ReadObject(reader);
        }
      }
    }
  }
}
