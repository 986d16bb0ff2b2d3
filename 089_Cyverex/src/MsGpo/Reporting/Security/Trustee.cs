using System;
using System.Security.Principal;
using System.Xml.Serialization;

namespace MsGpo.Reporting.Security
{
    /// <summary>
    /// A security principal named in a security descriptor: its SID and, where it can be resolved,
    /// its account name.
    /// </summary>
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Types")]
    public class Trustee
    {
        public string SID { get; set; }

        public string Name { get; set; }

        public Trustee()
        {
        }

        /// <summary>
        /// The name is looked up on this machine; a SID that cannot be resolved (or a machine that
        /// cannot resolve names) leaves Name null.
        /// </summary>
        internal Trustee(string sid, string server)
        {
            SID = sid;
            try
            {
                Name = new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
            }
            catch (Exception)
            {
                Name = null;
            }
        }
    }

    /// <summary>
    /// The type of an access control entry: a PermissionType (allow or deny) or an AuditType.
    /// </summary>
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Types/Security")]
    [XmlInclude(typeof(PermissionType))]
    [XmlInclude(typeof(AuditType))]
    public abstract class AccessControlItemType
    {
        [XmlElement("PermissionType", typeof(AllowType))]
        [XmlElement("AuditType", typeof(AuditValue))]
        public object Item { get; set; }
    }

    /// <summary>
    /// Audit type of a SACL entry, read from the success and failure flags of the ACE.
    /// </summary>
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Types/Security")]
    public class AuditType : AccessControlItemType
    {
        // ACE flag constants from winnt.h
        private const uint SUCCESSFUL_ACCESS_ACE_FLAG = 0x40;
        private const uint FAILED_ACCESS_ACE_FLAG = 0x80;

        public AuditType()
        {
        }

        internal AuditType(uint aceFlags)
        {
            var success = (aceFlags & SUCCESSFUL_ACCESS_ACE_FLAG) != 0;
            var failure = (aceFlags & FAILED_ACCESS_ACE_FLAG) != 0;
            Item = success && failure ? AuditValue.All : failure ? AuditValue.Failure : AuditValue.Success;
        }
    }

    /// <summary>
    /// Where an ACE applies, read from its inheritance flags.
    /// </summary>
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Types/Security")]
    public class Applicability
    {
        // ACE flag constants from winnt.h
        private const uint OBJECT_INHERIT_ACE = 0x1;
        private const uint CONTAINER_INHERIT_ACE = 0x2;
        private const uint NO_PROPAGATE_INHERIT_ACE = 0x4;
        private const uint INHERIT_ONLY_ACE = 0x8;

        public bool ToSelf { get; set; }

        public bool ToDescendantObjects { get; set; }

        public bool ToDescendantContainers { get; set; }

        public bool ToDirectDescendantsOnly { get; set; }

        public Applicability()
        {
        }

        internal Applicability(uint aceFlags)
        {
            ToSelf = (aceFlags & INHERIT_ONLY_ACE) == 0;
            ToDescendantObjects = (aceFlags & OBJECT_INHERIT_ACE) != 0;
            ToDescendantContainers = (aceFlags & CONTAINER_INHERIT_ACE) != 0;
            ToDirectDescendantsOnly = (aceFlags & NO_PROPAGATE_INHERIT_ACE) != 0;
        }
    }
}
