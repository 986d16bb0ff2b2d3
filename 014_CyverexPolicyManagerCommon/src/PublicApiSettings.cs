using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Settings of the public API servers: on or off, the admin server name and ports, the front-end URLs and the token key.
    /// </summary>
    [Serializable]
    [DataContract]
    public class PublicApiSettings
    {
        /// <summary>A deep copy (through the data contract).</summary>
        public PublicApiSettings Clone()
        {
            return Utils.DataContractCopy.Of(this);
        }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public string AdminServerFqdn { get; set; }

        [DataMember]
        public int OAuthPort { get; set; }

        [DataMember]
        public int GraphPort { get; set; }

        [DataMember]
        public List<string> FrontUrls { get; set; }

        [DataMember]
        public string AuthEncryptionKey { get; set; }

        static System.Xml.Serialization.XmlSerializer _serializer = new System.Xml.Serialization.XmlSerializer(typeof(PublicApiSettings));

        public string ToXml(bool withIdent = true)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            var xmlr = new System.Xml.XmlWriterSettings() { Indent = withIdent, Encoding = System.Text.Encoding.UTF8, OmitXmlDeclaration = true };
            using (var xw = System.Xml.XmlWriter.Create(sb, xmlr))
            {
                _serializer.Serialize(xw, this);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads what <see cref="ToXml"/> wrote; null for an empty value.
        /// </summary>
        public static PublicApiSettings FromXml(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return null;

            using (var reader = new System.IO.StringReader(xml))
            {
                return (PublicApiSettings)_serializer.Deserialize(reader);
            }
        }
    }
}
