/*
 * Stores per-group removal records as XML: a Groups element with one Group element for each
 * GroupInfo. Each record holds a DN, a GUID, SID text, error text and a Removed attribute, which
 * is read into Complete.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Xml.Serialization;

namespace Cyverex.SuspendTool.Extension.Policies
{
    public class GroupInfo
    {
        [XmlAttribute("Removed")]
        public bool Complete { get; set; }

        [XmlElement("DN")]
        public String GroupDn { get; set; }

        [XmlElement("Guid")]
        public Guid GroupGuid { get; set; }

        [XmlIgnore]
        public SecurityIdentifier GroupSid { get; set; }

        [XmlElement("sid")]
        public string GroupSidSer
        {
            get
            {
                if (GroupSid != null)
                    return GroupSid.ToString();
                return null;
            }
            // A null string gives a null SID. Any other string must be valid SID text, or
            // deserialization throws.
            set => GroupSid = value == null ? null : new SecurityIdentifier(value);
        }

        [XmlElement("Error")]
        public String Error { get; set; }
    }
    
    public class RemoveGroupDetails
    {
        public RemoveGroupDetails()
        {
        }
        
        [XmlArray("Groups")]
        [XmlArrayItem("Group")]
        public List<GroupInfo> Records { get; set; }
    }
}
