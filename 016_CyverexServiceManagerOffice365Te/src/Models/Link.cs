/*
 * A Link element of an autodiscover reply, read from its token, href and revision attributes.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization; 

namespace Cyverex.ServiceManager.Office365.Teams.Models
{
    public class Link
    {
        [XmlAttribute("token")]
        [DataMember(EmitDefaultValue = false, Name = "token")]
        public string Token { get; set; }

        [XmlAttribute("href")]
        [DataMember(EmitDefaultValue = false, Name = "href")]
        public string Href { get; set; }

        /// <summary>
        /// Revision is the only member here marked with EmitDefaultValue set to true.
        /// </summary>
        [XmlAttribute("revision")]
        [DataMember(EmitDefaultValue = true, Name = "revision")]
        public string Revision { get; set; }
    }
}
