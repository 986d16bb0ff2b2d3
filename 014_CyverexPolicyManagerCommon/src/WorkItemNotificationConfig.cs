/*
 * Notification settings for work items, stored as XML. A RootNode element holds one Node element
 * per notification, with attributes for state, recipients, copies, sender, subject, body and tag.
 * The whole list round-trips through FromXml and ToXml as UTF-16 text using a shared
 * XmlSerializer.
 */
using System.Xml.Serialization;
using System;
using System.Collections.Generic;
using System.Text;

namespace Cyverex.PolicyManager.Common
{
    [Serializable]
    public class WorkItemNotificationItem
    {
        [XmlAttribute("Id")]
        public Guid Id { get; set; }

        [XmlAttribute("Enabled")]
        public bool Enabled { get; set; }

        [XmlAttribute("State")]
        public int State { get; set; }

        /// <summary>
        /// The property name is plural but its attribute is named Recipient, so the XML must use
        /// that name.
        /// </summary>
        [XmlAttribute("Recipient")]
        public string Recipients { get; set; }

        [XmlAttribute("Cc")]
        public string Cc { get; set; }

        [XmlAttribute("Bcc")]
        public string Bcc { get; set; }

        [XmlAttribute("From")]
        public string From { get; set; }

        [XmlAttribute("Subject")]
        public string Subject { get; set; }

        /// <summary>
        /// The body is stored as an attribute value, so characters such as &lt; and quotes are
        /// escaped in the XML text.
        /// </summary>
        [XmlAttribute("Body")]
        public string Body { get; set; }

        [XmlAttribute("Tag")]
        public string Tag { get; set; }
    }

    [Serializable]
    [XmlRoot(ElementName = "RootNode")]
    public class WorkItemNotificationConfig
    {
        [XmlElement("Node")]
        public List<WorkItemNotificationItem> Children { get; set; }

        [XmlIgnore]
        private static XmlSerializer _serializer = new XmlSerializer(typeof(WorkItemNotificationConfig));

        public static WorkItemNotificationConfig FromXml(string strXml)
        {
            using (System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(new System.IO.StringReader(strXml)))
            {
                // A null resolver keeps the reader from loading any external DTD or entity that
                // the text names.
                reader.XmlResolver = null;
                WorkItemNotificationConfig srq = _serializer.Deserialize(reader) as WorkItemNotificationConfig;
                return srq;
            }
        }

        public string ToXml()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"<?xml version=""1.0"" encoding=""utf-16""?>");
            System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings
            {
                Indent = true,
                Encoding = Encoding.Unicode,
                OmitXmlDeclaration = true
            };
            // Disposing the writer flushes its output into sb before the string is read.
            using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(sb, settings))
            {
                _serializer.Serialize(writer, this);
            }
            string strRes = sb.ToString();
            return strRes;
        }
    }
}
