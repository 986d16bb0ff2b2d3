/*
 * Carries a web request's parameters, property changes and rule context as XML text. FromXml and
 * ToXml share one static XmlSerializer built for this type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common
{
  [Serializable]
  public class SerializedWebRequest
  {
        public List<ExtSetVal> WebParameters { get; set; }

        public List<ExtSetVal> WebDecodedParameters { get; set; }

        public List<PropChangedJson> PropertyChanged { get; set; }

        public String MapRuleToScope { get; set; }

        public RuleExecutionContext ExecutionContext { get; set; }

        public String ExecutionOpContext { get; set; }

        [XmlIgnore]
        private static XmlSerializer _serializer = new XmlSerializer(typeof(SerializedWebRequest));

        public static SerializedWebRequest FromXml(string strXml)
        {
            using (System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(new System.IO.StringReader(strXml)))
            {
                // With no resolver and DTDs prohibited, input containing a DOCTYPE throws
                // XmlException instead of having external entities pulled in.
                reader.XmlResolver = null;
                reader.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
                // The result is null only if the serializer returns another type; XML whose root
                // element does not match throws InvalidOperationException.
                SerializedWebRequest srq = _serializer.Deserialize(reader) as SerializedWebRequest;
                return srq;
            }
        }

        public string ToXml()
        {
            StringBuilder sb = new StringBuilder();
            // OmitXmlDeclaration stops the writer from adding its own declaration, so this
            // hand-written one is the only one and the root element starts on the next line.
            sb.AppendLine(@"<?xml version=""1.0"" encoding=""utf-16""?>");
            System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings
            {
                Indent = true,
                Encoding = Encoding.Unicode,
                OmitXmlDeclaration = true
            };
            using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(sb, settings))
            {
                // Disposing the writer flushes it, so the text is complete only after this block
                // ends and before ToString reads it.
                _serializer.Serialize(writer, this);
            }
            string strRes = sb.ToString();
            return strRes;
        }
    }

  /// <summary>
  /// Each property is written as an XML attribute of the same name instead of as a child element.
  /// </summary>
  [Serializable]
 public class RecordInfoItem
 {
    [XmlAttribute("Id")]
    public int Id { get; set; }

    [XmlAttribute("RefId")]
    public int RefId { get; set; }

    [XmlAttribute("DisplayName")]
    public string DisplayName { get; set; }

    [XmlAttribute("Tag")]
    public string Tag { get; set; }
  }
}
