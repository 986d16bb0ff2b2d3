/*
 * Holds the allow/deny side of an access control entry as an AllowType in Item, set either from a
 * raw ACE type number or directly from an AllowType.
 */
using System.Xml.Serialization;

namespace MsGpo.Reporting.Security
{
    /// <summary>
    /// Permission type (allow or deny) of an access control entry.
    /// </summary>
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Types/Security")]
    public class PermissionType : AccessControlItemType
    {
        // ACE type constants from winnt.h
        private const uint ACCESS_ALLOWED_ACE_TYPE = 0x0;
        private const uint ACCESS_DENIED_ACE_TYPE = 0x1;
        private const uint ACCESS_ALLOWED_OBJECT_ACE_TYPE = 0x5;
        private const uint ACCESS_DENIED_OBJECT_ACE_TYPE = 0x6;

        public PermissionType()
        {
        }

        internal PermissionType(uint aceType)
        {
            // Plain and object ACEs map alike: 0x0 and 0x5 both give Allow, and 0x1 and 0x6 both
            // give Deny. Any other type, audit types included, throws ReportingDataException, and
            // GpoPermissions.Add and the TrusteePermissionsEntry constructor let that exception
            // propagate.
            switch (aceType)
            {
                case ACCESS_ALLOWED_ACE_TYPE:
                case ACCESS_ALLOWED_OBJECT_ACE_TYPE:
                    Item = AllowType.Allow;
                    break;

                case ACCESS_DENIED_ACE_TYPE:
                case ACCESS_DENIED_OBJECT_ACE_TYPE:
                    Item = AllowType.Deny;
                    break;

                default:
                    throw new ReportingDataException("Errors.Extensions.GeneralSecurityDescriptorError", null, null, null);
            }
        }

        public PermissionType(AllowType permission)
        {
            Item = permission;
        }
    }
}
