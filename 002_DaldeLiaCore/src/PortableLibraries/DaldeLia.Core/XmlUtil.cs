/*
 * Converts objects to and from XML strings with XmlSerializer, using the object's runtime type
 * when writing and T when reading.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace DaldeLia.Core
{
    public static class XmlUtil
    {
        public static string ToXml(this object obj)
        {
            var ser = new XmlSerializer(obj.GetType());
            var builder = new StringBuilder();

            // Output is indented, and line breaks inside the content are normalized.
            using (var writer = XmlWriter.Create(builder, new XmlWriterSettings {NewLineHandling = NewLineHandling.Replace, Indent = true}))
            {
                ser.Serialize(writer, obj);
            }
             
            return builder.ToString();
        }

        public static T LoadFromXml<T>(string xml) where T : class
        {
            var ser = new XmlSerializer(typeof(T));
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                // CanDeserialize checks that the root element matches what T serializes to. A
                // mismatched document returns null instead of throwing.
                if (ser.CanDeserialize(reader))
                {
                    return ser.Deserialize(reader) as T;
                }

                return null;
            }
        }
    }
}
