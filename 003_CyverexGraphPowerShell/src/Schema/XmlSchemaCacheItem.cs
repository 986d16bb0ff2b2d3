/*
 * Holds one cached schema, with its creation time, version, endpoint, CSDL text and extensions,
 * mapped to a CGraphSchema XML root. ToXml() and FromXml go through one shared XmlSerializer. The
 * XmlWriter overload writes the same element names by hand and lets each extension write itself.
 */
namespace Cyverex.Graph.PowerShell.Schema
{
    using Cyverex.Graph.Client.OData.Schema.Extensions;
    using System;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// Xml element containing a schema.
    /// </summary>
    [XmlRoot("CGraphSchema")]
    public sealed class XmlSchemaCacheItem
    {
        /// <summary>
        /// Timestamp attribute.
        /// </summary>
        [XmlAttribute("created")]
        public DateTime Created { get; set; }

        /// <summary>
        /// Version attribute.
        /// </summary>
        [XmlAttribute("version")]
        public string Version { get; set; }

        /// <summary>
        /// The api version.
        /// </summary>
        [XmlElement("Endpoint")]
        public string Endpoint { get; set; }

        /// <summary>
        /// Csdl schema.
        /// </summary>
        [XmlElement("Data")]
        public string Data { get; set; }

        /// <summary>
        /// Extensions.
        /// </summary>
        [XmlElement("Extension")]
        public MsGraphExtension[] Extensions { get; set; }

        /// <summary> 
        /// Serializes to xml. 
        /// </summary> 
        public string ToXml()
        {
            StringBuilder strBuilder = new StringBuilder();
            using (StringWriter strWriter = new StringWriter(strBuilder))
            {
                // A StringWriter reports UTF-16, so the XML declaration produced here names utf-16
                // encoding.
                Serializer.Serialize(strWriter, this);
            }

            return strBuilder.ToString();
        }

        public void ToXml(XmlWriter xwr)
        {
            xwr.WriteStartDocument();
            xwr.WriteStartElement("CGraphSchema");
            // The timestamp is written with four fractional-second digits, followed by a literal
            // Z.
            xwr.WriteAttributeString(@"created", Created.ToString(@"yyyy-MM-ddTHH:mm:ss.ffffZ"));
            xwr.WriteAttributeString(@"version", Version);
            xwr.WriteElementString(@"Endpoint", Endpoint);
            xwr.WriteElementString(@"Data", Data);
            // With no extensions, no Extension elements are written.
            if (Extensions != null)
            {
                foreach (MsGraphExtension extension in Extensions)
                {
                    extension.ToXml(xwr);
                }
            }
            // Closes CGraphSchema after the extensions, so they nest inside the root.
            xwr.WriteEndElement();
            xwr.WriteEndDocument();
        }

        /// <summary>
        /// Deserializes from xml.
        /// </summary>
        public static XmlSchemaCacheItem FromXml(string xml)
        {
            Common.ExceptionHelper.CheckArgumentNotNull(xml, "xml");

            using (var strReader = new StringReader(xml))
            {
                // A malformed document makes the serializer throw InvalidOperationException, which
                // DefaultSchema's loader catches and logs.
                return Serializer.Deserialize(strReader) as XmlSchemaCacheItem;
            }
        }

        /// <summary>
        /// Built once and reused, because constructing an XmlSerializer generates serialization
        /// code for the type.
        /// </summary>
        private static readonly XmlSerializer Serializer = new(typeof(XmlSchemaCacheItem));
    }
}
