/*
 * Holds an autodiscover reply read through XML serialization: a Domain with SIP access points and
 * links, a Root with links, and an AccessLocation attribute.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization; 

namespace Cyverex.ServiceManager.Office365.Teams.Models
{
    public class AutodiscoverResponse
    {
        [XmlElement("Domain")]
        [DataMember(EmitDefaultValue = false, Name = "Domain")]
        public Domain Domain;

        [XmlAttribute("AccessLocation")]
        public string AccessLocation { get; set; }

        [XmlElement("Root")]
        [DataMember(EmitDefaultValue = false, Name = "Root")]
        public Root Root { get; set; }
    }
}
