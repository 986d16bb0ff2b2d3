/*
 * Root element of an autodiscover reply, holding its repeated Link elements.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization; 

namespace Cyverex.ServiceManager.Office365.Teams.Models
{
    public class Root
    {
        [XmlElement("Link")]
        [DataMember(EmitDefaultValue = false, Name = "Link")]
        public Link[] Links {get; set;}
    }
}
