/*
 * Holds a license filter made of license and app lists plus an assignment path attribute, and
 * turns it to and from XML. ToXml and FromXml share one static serializer, and FromXml returns
 * null on any failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common.Model
{

    [Serializable]
    [XmlRoot("LicenseFilter")]
    public sealed class LicenseFilterModel
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(LicenseFilterModel));


        public LicenseFilterModel()
        {

        }


        /// <summary>
        /// Lists stay null when their element is missing from the input, and null lists are left
        /// out on write, so users must handle null.
        /// </summary>
        [XmlArray("AndLicenses")]
        [XmlArrayItem("License")]
        public List<LicenseFilterItem> AndLicenses { get; set; }

        [XmlArray("OrLicenses")]
        [XmlArrayItem("License")]
        public List<LicenseFilterItem> OrLicenses { get; set; }

        [XmlArray("NotLicenses")]
        [XmlArrayItem("License")]
        public List<LicenseFilterItem> NotLicenses { get; set; }


        [XmlArray("EnabledApps")]
        [XmlArrayItem("App")]
        public List<LicenseFilterItem> EnabledServices { get; set; }


        [XmlArray("DisabledApps")]
        [XmlArrayItem("App")]
        public List<LicenseFilterItem> DisabledServices { get; set; }

        [XmlAttribute("assignmentPath")]
        public AssignmentPath AssignmentPath { get; set; }


        public string ToXml()
        {
            var sb = new StringBuilder();
            // The declaration is written by hand because a writer over a StringBuilder would
            // declare utf-16; OmitXmlDeclaration stops a second one.
            sb.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");

            var xws = new XmlWriterSettings
            {
                Indent = true,
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = true
            };

            // Disposing the writer flushes its output into sb before sb is read.
            using (var xw = XmlWriter.Create(sb, xws))
            {
                Serializer.Serialize(xw, this);
            }

            return sb.ToString();
        }


        public static LicenseFilterModel FromXml(string xml)
        {
            try
            {
                // DTDs are prohibited and no resolver is set, so input with a DOCTYPE fails and no
                // external resource is fetched.
                using (var xtr = new XmlTextReader(new System.IO.StringReader(xml)) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
                {
                    return (LicenseFilterModel)Serializer.Deserialize(xtr);
                }
            }
            catch (Exception)
            {
                // Null input, malformed XML or a wrong root element all end here, so callers must
                // check for null.
                return null;
            }
        }
    }


    [Serializable]
    [XmlRoot("LicenseFilterItem")]
    public sealed class LicenseFilterItem
    {
        public string Id { get; set; }
        public string StringId { get; set; }
        public string DisplayName { get; set; }


        public LicenseFilterItem()
        {

        }
    }

}
