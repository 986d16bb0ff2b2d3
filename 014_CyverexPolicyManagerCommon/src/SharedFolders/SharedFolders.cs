/*
 * Models a list of shared folder entries as XML under a RootNode root and converts that list to
 * and from a string. FromXml and ToXml share one static XmlSerializer built for the root type.
 * Each entry keeps its path, credential text and changed flag as attributes and its Id as a child
 * element. The Credentials object stays out of the XML, so it is empty after FromXml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common.SharedFolders
{
    [Serializable]
    public class SharedFolderData
    {
        [DataMember]
        public Guid Id { get; set; }

        [XmlAttribute("Path")]
        public string Path { get; set; }

        [XmlAttribute("Credential")]
        public string Credential { get; set; }

        /// <summary>
        /// XmlIgnore keeps this object out of both reading and writing, so only Credential and
        /// CredChanged round-trip.
        /// </summary>
        [XmlIgnore]
        public System.Management.Automation.PSCredential Credentials { get; set; }

        [XmlAttribute("CredChanged")]
        public bool CredChanged { get; set; }
    }

    [Serializable]
    [XmlRoot(ElementName = "RootNode")]
    public class SharedFoldersRootNode
    {
        public SharedFoldersRootNode()
        {
            this.SharedFolders = new List<SharedFolderData>();
        }

        /// <summary>
        /// There is no wrapping array element, so each entry is written as its own SharedFolders
        /// element directly under RootNode.
        /// </summary>
        [XmlElement("SharedFolders")]
        public List<Common.SharedFolders.SharedFolderData> SharedFolders { get; set; }

        [XmlIgnore]
        private static XmlSerializer _serializer = new XmlSerializer(typeof(Common.SharedFolders.SharedFoldersRootNode));

        public static Common.SharedFolders.SharedFoldersRootNode  FromXml(string strXml)
        {
            using (var reader = new XmlTextReader(new StringReader(strXml)))
            {
                // A DOCTYPE makes reading fail, and with no resolver no external resource is
                // fetched.
                reader.DtdProcessing = DtdProcessing.Prohibit;
                reader.XmlResolver = null;
                return _serializer.Deserialize(reader) as Common.SharedFolders.SharedFoldersRootNode;
            }
        }

        public string ToXml()
        {
            StringBuilder r = new StringBuilder();
            // The writer settings omit the writer's own declaration, so this hand-written one is
            // the only declaration in the result.
            r.AppendLine("<?xml version=\"1.0\" encoding=\"utf-16\"?>");
            XmlWriterSettings settings = new XmlWriterSettings()
            {
                Indent = true,
                Encoding = Encoding.Unicode,
                OmitXmlDeclaration = true
            };

            using (XmlWriter writer = XmlWriter.Create(r, settings))
            {
                _serializer.Serialize(writer, this);
            }

            return r.ToString();
        }
    }
}
