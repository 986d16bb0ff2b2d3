/*
 * XML-mapped shapes for the domain part of an autodiscover reply. Domain groups four SIP access
 * points (server or client, internal or external), each a host name and a port, and also holds the
 * domain's links.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization; 

namespace Cyverex.ServiceManager.Office365.Teams.Models
{
    public class SipAccess
    {
        [XmlAttribute("fqdn")]
        [DataMember(EmitDefaultValue = false, Name = "fqdn")]
        public string fqdn;

        [XmlAttribute("port")]
        [DataMember(EmitDefaultValue = false, Name = "port")]
        public string port;
    }

    public class Domain
    {
        [XmlElement("SipServerInternalAccess")]
        [DataMember(EmitDefaultValue = false, Name = "SipServerInternalAccess")]
        public SipAccess SipServerInternalAccess;

        [XmlElement("SipClientInternalAccess")]
        [DataMember(EmitDefaultValue = false, Name = "SipClientInternalAccess")]
        public SipAccess SipClientInternalAccess;

        [XmlElement("SipServerExternalAccess")]
        [DataMember(EmitDefaultValue = false, Name = "SipServerExternalAccess")]
        public SipAccess SipServerExternalAccess;

        [XmlElement("SipClientExternalAccess")]
        [DataMember(EmitDefaultValue = false, Name = "SipClientExternalAccess")]
        public SipAccess SipClientExternalAccess;

        /// <summary>
        /// XmlElement on an array maps each repeated Link element straight into Links, with no
        /// wrapping element around them.
        /// </summary>
        [XmlElement("Link")]
        [DataMember(EmitDefaultValue = false, Name = "Link")]
        public Link[] Links;
    }
}
