/*
 * Holds the web portal's display and logon settings, custom strings per language, and custom
 * success or error messages tied to web actions. PolicyWebUiSettings converts itself to indented
 * XML and back through one cached XmlSerializer. While reading, it moves the UseOffice365Auth flag
 * into AuthMethod.
 */
using Cyverex.PolicyManager.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [Serializable, DataContract(Name = "WebStrings", Namespace = "http://Cyverex.PolicyManager")]
    public class PolicyWebString
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Custom { get; set; }

        [DataMember]
        public string Language { get; set; }

        [DataMember]
        public string Tag { get; set; }
    }

    /// <summary>
    /// Unlike the other contracts here, CustomMessage names no Namespace, so DataContractSerializer
    /// places it in the default namespace derived from its CLR namespace.
    /// </summary>
    [Serializable, DataContract(Name = "CustomMessage")]
    public class CustomMessage
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public List<Guid> WebActions { get; set; }

        [DataMember]
        public string SuccessMessage { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public string Tag { get; set; }
    }

    [Serializable, DataContract(Name = "WebUiSettings", Namespace = "http://Cyverex.PolicyManager")]
    public class PolicyWebUiSettings
    {
        [DataMember]
        public string IisServerName { get; set; }

        [DataMember]
        public string BackgroundImageName { get; set; }

        [DataMember]
        public string LogoImageName { get; set; }

        [DataMember]
        public bool EnableTimeSaving { get; set; }

        [DataMember]
        public bool EnableEnterpriseSearch { get; set; }

        [DataMember]
        public bool EnableDoubleClick { get; set; }

        /// <summary>
        /// XmlSerializer runs this initializer when it constructs the object, so a document without
        /// a ShowComment element keeps true. DataContractSerializer does not run constructors, so
        /// with it a missing member leaves ShowComment false.
        /// </summary>
        [DataMember]
        public bool ShowComment { get; set; } = true;

        [DataMember]
        public bool UseOffice365Auth { get; set; }

        [DataMember]
        public AuthMethod AuthMethod { get; set; }

        [DataMember]
        public bool UseAppProxy { get; set; }

        [DataMember]
        public bool AllowOffice365External { get; set; }

        [DataMember]
        public bool SupportPasswordChangeNextLogon { get; set; }

        [DataMember]
        public bool ShowTicket { get; set; }

        [DataMember]
        public string UnsupportedUrl { get; set; }

        [DataMember]
        public List<PolicyWebString> WebStrings { get; set; }

        [DataMember]
        public List<CustomMessage> CustomMessages { get; set; }

        [DataMember]
        public bool HideSSLinksOnLogonPage { get; set; }

        [DataMember]
        public bool HideKeepMeSignedInOnLogonPage { get; set; }

        [DataMember]
        public bool DisplayIE10_11Warn { get; set; }

        [DataMember]
        public string DefaultLogonDomain { get; set; }

        [DataMember]
        public bool StoreChangeHistoryJsonAudit { get; set; }

        static XmlSerializer _serializer = new XmlSerializer(typeof(PolicyWebUiSettings));
        /// <summary>
        /// Writes the utf-8 declaration once by hand, with the writer's own declaration turned off.
        /// Disposing the writer flushes everything into sb before it is returned.
        /// </summary>
        public string ToXml()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = true
            };
            using (XmlWriter w = XmlWriter.Create(sb, settings))
            {                
                _serializer.Serialize(w, this);
            }
            return sb.ToString();
        }

        public static PolicyWebUiSettings FromXml(String xml)
        {
            PolicyWebUiSettings p;
            // DtdProcessing.Prohibit makes input containing a DTD throw XmlException, and a root
            // element that is not PolicyWebUiSettings makes Deserialize throw
            // InvalidOperationException.
            using (XmlTextReader reader = new XmlTextReader(new StringReader(xml)) { DtdProcessing = DtdProcessing.Prohibit })
            {
                p = (PolicyWebUiSettings)_serializer.Deserialize(reader);
            }

            // Input with UseOffice365Auth true comes back with AuthMethod set to O365 and the flag
            // false, overriding any AuthMethod in the XML. A later ToXml therefore writes the flag
            // as false and keeps O365 only in AuthMethod. When the flag is false, AuthMethod keeps
            // whatever value the XML held.
            if (p.UseOffice365Auth)
            {
                p.AuthMethod = Cyverex.PolicyManager.Common.AuthMethod.O365;
                p.UseOffice365Auth = false;
            }

            return p;
        }
    }
}
