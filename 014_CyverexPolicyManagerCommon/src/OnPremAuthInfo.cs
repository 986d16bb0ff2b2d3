/*
 * Carries an on-premises account's object GUID, group list, SID, distinguished name and UPN, and
 * converts it to and from XML with one cached XmlSerializer. ToXml prepends an explicit UTF-8
 * declaration and omits the writer's own, since a StringBuilder-backed writer would declare
 * UTF-16. FromXml reads with DTDs prohibited and no resolver, turning any error into null.
 * ToSecureXml and FromSecureXml route the XML text through the DiffieHellman methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [Serializable()]
    public class OnPremAuthInfo
    {
        public Guid ObjectGuid { get; set; }
        /// <summary>
        /// Serialized as a nested element list; a null list is left out of the XML.
        /// </summary>
        public List<string> Groups { get; set; }

        public string Sid { get; set; }
        public string Dn { get; set; }
        public string Upn { get; set; }

        private static XmlSerializer _serializer = new XmlSerializer(typeof(OnPremAuthInfo));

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

        /// <summary>
        /// Callers must check for null, which stands for any input that failed to parse.
        /// </summary>
        public static OnPremAuthInfo FromXml(string xml)
        {
            try
            {
                using (var reader = new XmlTextReader(new StringReader(xml)))
                {
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    reader.XmlResolver = null;
                    return _serializer.Deserialize(reader) as OnPremAuthInfo;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The text passed to EcDiffieHellman is the full ToXml output, declaration included.
        /// </summary>
        public string ToSecureXml()
        {
            return DiffieHellman.EcDiffieHellman(ToXml());
        }

        public static OnPremAuthInfo FromSecureXml(string xml)
        {
            return OnPremAuthInfo.FromXml(DiffieHellman.DcDiffieHellman(xml));
        }
    }
}
