using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Replication role of this server and how it reaches its partner.
    /// </summary>
    [DataContract]
    public class ReplicationSettings
    {
        [DataMember]
        public ReplicationRoleEnum ReplicationRole { get; set; }

        [DataMember]
        public string ServerName { get; set; }

        [DataMember]
        public string ConnectUser { get; set; }

        [DataMember]
        public string ConnectPassword { get; set; }

        [DataMember]
        public string SubscriberName { get; set; }

        static System.Xml.Serialization.XmlSerializer _serializer = new System.Xml.Serialization.XmlSerializer(typeof(ReplicationSettings));

        public string ToXml()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            var xmlr = new System.Xml.XmlWriterSettings() { Indent = true, Encoding = System.Text.Encoding.UTF8, OmitXmlDeclaration = true };
            using (var xw = System.Xml.XmlWriter.Create(sb, xmlr))
            {
                _serializer.Serialize(xw, this);
            }
            return sb.ToString();
        }
    }
}
