/*
 * Holds an object's identifiers with its on-premises attributes and converts it to and from XML
 * text through one shared XmlSerializer. ToXml writes its own UTF-8 declaration and suppresses the
 * writer's, which would declare UTF-16 because it writes into a StringBuilder. FromXml parses with
 * DTD processing prohibited and no resolver, and returns null on any failure. The Secure pair
 * passes the XML text through DiffieHellman.EcDiffieHellman and DiffieHellman.DcDiffieHellman
 * around these two methods.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [Serializable()]
    public class O365ObjectOnPremAttributes
    {
        public string Id { get; set; }
        public string Upn { get; set; }
        public string OnPremSid { get; set; }
        public bool OnPremSynced { get; set; }
        public string OnPremImmId { get; set; }
        public string OnPremDn { get; set; }
        public string OnPremUpn { get; set; }

        /// <summary>
        /// Built once and reused, because constructing an XmlSerializer generates serialization
        /// code and repeating that on every call is costly.
        /// </summary>
        private static XmlSerializer _serializer = new XmlSerializer(typeof(O365ObjectOnPremAttributes));

        public string ToXml()
        {
            var serialized = new StringBuilder();
            serialized.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            var settings = new XmlWriterSettings()
            {
                Indent = true,
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = true
            };
            using (var writer = XmlWriter.Create(serialized, settings))
            {
                _serializer.Serialize(writer, this);
            }

            return serialized.ToString();
        }

        public static O365ObjectOnPremAttributes FromXml(string xml)
        {
            try
            {
                using (var reader = new XmlTextReader(new StringReader(xml)))
                {
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    reader.XmlResolver = null;
                    return _serializer.Deserialize(reader) as O365ObjectOnPremAttributes;
                }
            }
            catch (Exception)
            {
                // Malformed input, a DTD, or any other parse error gives null, so callers must
                // check the result.
                return null;
            }
        }

        public string ToSecureXml()
        {
            return DiffieHellman.EcDiffieHellman(ToXml());
        }

        public static O365ObjectOnPremAttributes FromSecureXml(string xml)
        {
            // A null result means the text returned by DcDiffieHellman did not parse as this type.
            return O365ObjectOnPremAttributes.FromXml(DiffieHellman.DcDiffieHellman(xml));
        }
    }
}
