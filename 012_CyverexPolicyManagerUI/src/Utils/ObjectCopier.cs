/*
 * Extension methods that deep-copy an object through a DataContractSerializer round trip in
 * memory, or render it as an XML string.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Cyverex.PolicyManagerUI.Utils
{
    public static class ObjectCopier
    {
        public static T Clone<T>(this T source)
        {
            // The check uses the static type T rather than the runtime type, and it runs before
            // the null check, so a null of a non-serializable type still throws.
            if (!typeof(T).IsSerializable)
            {
                throw new ArgumentException("The type must be serializable.", nameof(source));
            }

            // Don't serialize a null object, simply return the default for that object
            if (ReferenceEquals(source, null))
            {
                return default(T);
            }
            // PreserveObjectReferences keeps shared references and cycles intact in the copy
            // instead of duplicating nodes.
            var serializer = new DataContractSerializer(source.GetType(),
                new DataContractSerializerSettings { PreserveObjectReferences = true });
            Stream stream = new MemoryStream();
            using (stream)
            {
                serializer.WriteObject(stream, source);
                // The stream must be rewound after writing, or ReadObject would start reading at
                // the end.
                stream.Seek(0, SeekOrigin.Begin);
                return (T)serializer.ReadObject(stream);
            }
        }

        public static string Serialize<T>(this T thisT)
        {
            // The runtime type is used, so a null thisT fails at GetType.
            var s = new DataContractSerializer(thisT.GetType());
            using (var textWriter = new StringWriter())
            {
                using (var xmlWriter = new XmlTextWriter(textWriter))
                {
                    s.WriteObject(xmlWriter, thisT);
                    return textWriter.ToString();
                }
            }
        }

    }
}
