/*
 * Converts a command picker's id and its four ExtSetVal lists to and from XML through one shared
 * XmlSerializer. IsContext gives a quick textual check of whether a string looks like this XML
 * before FromXml is attempted.
 */
using Cyverex.PolicyManager.Common.Data;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common.Model
{

    [XmlRoot("CommandPickerParameterContext")]
    public sealed class CommandPickerParameterContext
    {
        [XmlAttribute]
        public string CommandId { get; set; }

        [XmlElement("ExtSetVal")]
        public List<ExtSetVal> CommandVarVals { get; set; }


        [XmlElement("QueryVarVals")]
        public List<ExtSetVal> QueryVarVals { get; set; }
        [XmlElement("ActionVarVals")]
        public List<ExtSetVal> ActionVarVals { get; set; }
        [XmlElement("OutputVarVals")]
        public List<ExtSetVal> OutputVarVals { get; set; }


        /// <summary>
        /// Built once in the static initializer and shared by ToXml and FromXml, so the type
        /// mapping is created a single time.
        /// </summary>
        static readonly System.Xml.Serialization.XmlSerializer Serializer = new System.Xml.Serialization.XmlSerializer(typeof(CommandPickerParameterContext));


        public static bool IsContext(string xml)
        {
            // This is a case-insensitive substring search, not a parse, so the tag anywhere in the
            // text returns true. A null xml makes the comparison null >= 0, which is false.
            return xml?.IndexOf("<CommandPickerParameterContext", StringComparison.OrdinalIgnoreCase) >= 0;
        }


        public string ToXml()
        {
            var sb = new StringBuilder();
            // A StringWriter reports UTF-16, so the serialized text declares encoding utf-16.
            using (var xw = new System.IO.StringWriter(sb))
            {
                Serializer.Serialize(xw, this);
            }
            return sb.ToString();
        }

        public static CommandPickerParameterContext FromXml(string xml)
        {
            using (var sr = new System.IO.StringReader(xml))
            {
                return Serializer.Deserialize(sr) as CommandPickerParameterContext;
            }
        }
    }
}
