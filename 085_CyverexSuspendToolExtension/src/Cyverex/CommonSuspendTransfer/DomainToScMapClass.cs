/*
 * Converts a domain-to-SC map, held as a list of records, to and from indented XML text, with one
 * shared serializer used in both directions.
 */
namespace Cyverex.CommonSuspendTransfer

{
    [System.Serializable]
    public class DomainToScMapClass
    {
        /// <summary>
        /// Built once when the type is first used and reused by both ToXml and FromXml.
        /// </summary>
        static System.Xml.Serialization.XmlSerializer _serializer = new System.Xml.Serialization.XmlSerializer(typeof(DomainToScMapClass));
        public static string ToXml(DomainToScMapClass obj)
        {
            var stringBuilder = new System.Text.StringBuilder();
            // The declaration is written by hand and the writer told to omit its own, because a
            // StringBuilder-backed writer would declare utf-16 instead of utf-8.
            stringBuilder.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings
            {
                Indent = true,
                Encoding = System.Text.Encoding.UTF8,
                OmitXmlDeclaration = true

            };

            using (var textWriter = System.Xml.XmlWriter.Create(stringBuilder, settings))
            {
                _serializer.Serialize(textWriter, obj);
            }
            return stringBuilder.ToString();
        }

        public static DomainToScMapClass FromXml(string xml)
        {
            // A null resolver stops the reader from fetching external entities or DTDs while
            // parsing.
            using (var reader = new System.Xml.XmlTextReader(new System.IO.StringReader(xml)) { XmlResolver = null })
            {
                return (DomainToScMapClass)_serializer.Deserialize(reader);
            }
        }

        public System.Collections.Generic.List<DomainToScMapClassRecord> DomainToScMapClassRecords { get; set; }
    }


}
