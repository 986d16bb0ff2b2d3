/*
 * Member records captured before a group is cleared and reported after undo, serialized as
 * Members/Member elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Cyverex.SuspendTool.Extension.Policies
{
    public class GroupMembersDetails 
    {
        public GroupMembersDetails()
        {
        }

        [XmlArray("Members")]
        [XmlArrayItem("Member")]
        public List<GroupMemberInfo> Records { get; set; }
    }
}
