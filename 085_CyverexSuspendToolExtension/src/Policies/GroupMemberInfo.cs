/*
 * Describes one group member as stored for undo: its DN, GUID, SID and any restore error, with the
 * SID serialized through its string form in ObjSidSer.
 */
using System.Security.Principal;
using System.Xml.Serialization;

namespace Cyverex.SuspendTool.Extension.Policies
{
    public class GroupMemberInfo
    {
        [XmlElement("Error")]
        public string Error { get; set; }

        [XmlAttribute("HasError")]
        public bool HasError { get; set; }
       
        [XmlElement("DN")]
        public string objectDn { get; set; }

        [XmlElement("Guid")]
        public System.Guid objectGuid { get; set; }

        [XmlIgnore]
        public SecurityIdentifier ObjectSid { get; set; }

        /// <summary>
        /// The getter gives null when no SID is known, so XmlSerializer omits the element. The
        /// setter parses the string, and an invalid SID string makes the SecurityIdentifier
        /// constructor throw.
        /// </summary>
        [XmlElement("sid")]
        public string ObjSidSer 
        {
            get
            {
                if (ObjectSid != null)
                {
                     return ObjectSid.ToString();
                }

                return null;
            }

            set
            {
                ObjectSid = value == null ? null : new SecurityIdentifier(value);
            }
        }
                
    }
}
