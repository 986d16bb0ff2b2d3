/*
 * Records one suspend run as XML: when and where it happened, which profile and parent profile it
 * used, the prior state text, who started it, the affected user and a list of per-step results.
 * Create stamps a new run with the host, the local time and a fresh Id, and callers fill in the
 * rest. ToXml and FromXml share one serializer to turn the run into utf-16 XML text and back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    [XmlRoot(ElementName = "ExtSuspendOperationInfo")]
    public class ExtSuspendOperationInfo
    {
        [XmlAttribute("OperationDate")]
        public DateTime OperationDate { get; set; }

        [XmlAttribute("Id")]
        public Guid Id { get; set; }

        [XmlAttribute("OriginatingService")]
        public string OriginatingService { get; set; }

        [XmlAttribute("ProfileId")]
        public Guid ProfileId { get; set; }

        [XmlAttribute("ProfileName")]
        public string ProfileName { get; set; }

        [XmlAttribute("ParentProfileId")]
        public Guid ParentProfileId { get; set; }


        /// <summary>
        /// Written as a child element with its text escaped, not as an attribute.
        /// </summary>
        [XmlElement("BeforeSuspendState")]
        public string BeforeSuspendState { get; set; }

        [XmlElement("Initiator")]
        public Common.Suspend.InitiatorSuspendData Initiator { get; set; }

        [XmlElement("SourceADUser")]
        public Common.Suspend.ExtSourceADUser SourceADUser { get; set; }

        /// <summary>
        /// Serialized as a SuspendOperations element that wraps one SuspendOperation element per
        /// item.
        /// </summary>
        [XmlArrayItem("SuspendOperation")]
        [XmlArray("SuspendOperations")]
        public List<Common.Suspend.ExtSuspendOperationItem> Operations { get; set; }

        [XmlIgnore]
        private static XmlSerializer _serializer = new XmlSerializer(typeof(Common.Suspend.ExtSuspendOperationInfo));

        public static Common.Suspend.ExtSuspendOperationInfo FromXml(string strXml)
        {
            using (var reader = new XmlTextReader(new StringReader(strXml)))
            {
                // A DOCTYPE makes parsing fail, and no external resource is resolved.
                reader.DtdProcessing = DtdProcessing.Prohibit;
                reader.XmlResolver = null;
                return _serializer.Deserialize(reader) as Common.Suspend.ExtSuspendOperationInfo;
            }
        }

        public static Common.Suspend.ExtSuspendOperationInfo Create()
        {
            Common.Suspend.ExtSuspendOperationInfo item = new Common.Suspend.ExtSuspendOperationInfo();
            string originatingService = string.Empty;
            // Any failure of the host lookup, for example when no name resolution is available, is
            // swallowed and leaves OriginatingService empty rather than stopping Create.
            try
            {
                originatingService = Dns.GetHostEntry(Environment.MachineName).HostName;
            }
            catch { }
            item.OriginatingService = originatingService;
            // Local time, not UTC. ProfileId and ParentProfileId stay Guid.Empty, and Initiator
            // and SourceADUser stay null, until a caller sets them.
            item.OperationDate = DateTime.Now;
            item.Id = Guid.NewGuid();
            item.Operations = new List<ExtSuspendOperationItem>();
            return item;
        }

        public string ToXml()
        {
            StringBuilder r = new StringBuilder();
            // Prepended by hand because the writer settings omit the declaration.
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
