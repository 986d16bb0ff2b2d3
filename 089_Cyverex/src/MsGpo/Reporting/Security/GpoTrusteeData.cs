using System;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;
using System.Security.AccessControl;

namespace MsGpo.Reporting.Security
{
    #region CommonEnums

    /// <summary>
    /// The wrapper holds one enum value. The element name written to XML depends on the value's
    /// runtime type, so the type must be one of the five listed.
    /// </summary>
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Types/Security", TypeName = "GroupedAccessEnum")]
    public class GroupedAccess
    {
        [XmlElement("SoftwareInstallationGroupedAccessEnum", typeof(SoftwareInstallationGroupedAccess))]
        [XmlElement("ServicesGroupedAccessEnum", typeof(ServicesGroupedAccess))]
        [XmlElement("FileGroupedAccessEnum", typeof(FileGroupedAccess))]
        [XmlElement("RegistryGroupedAccessEnum", typeof(RegistryGroupedAccess))]
        [XmlElement("GPOGroupedAccessEnum", typeof(GPOGroupedAccess))]
        public Object Item
        {
            get;
            set;
        }

        public GroupedAccess()
        {

        }

        /// <summary>
        /// The item must be one of the enum types in the XmlElement list above, or serialization
        /// fails.
        /// </summary>
        internal GroupedAccess(Object item)
        {
            Item = item;
        }
    }

    /// <summary>
    /// Same pattern as GroupedAccess, for rights listed one by one.
    /// </summary>
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Types/Security", TypeName = "IndividualAccessEnum")]
    public class IndividualAccess
    {
        [XmlElement("IndividualRegistryRightsEnum", typeof(RegistryIndividualAccess))]
        [XmlElement("IndividualSecurityRightsEnum", typeof(ServicesIndividualAccess))]
        [XmlElement("IndividualFileRightsEnum", typeof(FileIndividualAccess))]
        public Object Item
        {
            get;
            set;
        }

        public IndividualAccess()
        {

        }

        internal IndividualAccess(Object item)
        {
            Item = item;
        }
    }
    #endregion CommonEnums

    #region Security

    /// <summary>
    /// The SecurityDescriptor type represents a file system or registry security descriptor.
    /// </summary>
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Types/Security")]
    [XmlRoot(Namespace = "http://www.microsoft.com/GroupPolicy/Types/Security", IsNullable = false)]
    public class SecurityDescriptor
    {
        /// <summary>
        /// String v40 version of the security descriptor in SDDL format.
        /// </summary>
        public String SDDL
        {
            get;
            set;
        }

        /// <summary>
        /// Owner trustee.
        /// </summary>
        public Trustee Owner
        {
            get;
            set;
        }

        /// <summary>
        /// Group trustee.
        /// </summary>
        public Trustee Group
        {
            get;
            set;
        }

        /// <summary>
        /// Flag indicating if security permissions are present in the SDDL.
        /// </summary>
        public bool PermissionsPresent
        {
            get;
            set;
        }

        /// <summary>
        /// Set of permission information.
        /// </summary>
        public SecurityDescriptorPermissions Permissions
        {
            get;
            set;
        }

        /// <summary>
        /// Flag indicating if security auditing is present in the SDDL.
        /// </summary>
        public bool AuditingPresent
        {
            get;
            set;
        }

        /// <summary>
        /// Set of auditing information.
        /// </summary>
        public SecurityDescriptorAuditing Auditing
        {
            get;
            set;
        }

        /// <summary>
        /// Parameterless constructor required by XmlSerializer.
        /// </summary>
        public SecurityDescriptor()
        {
        }

        /// <summary>
        /// Initializes the SecurityDescriptor object using the SDDL input.
        /// </summary>
        /// <param name="objectType">ObjectTypeGuid of the security descriptor.</param>
        /// <param name="sddlInput">The SDDL form of the security descriptor.</param>
        /// <param name="server">Name of the server.</param>
        public SecurityDescriptor(ObjectType objectType, String sddlInput, String server)
        {
            try
            {
                // Null or empty input leaves every section unset and PermissionsPresent false,
                // rather than throwing.
                if ((sddlInput == null) || (sddlInput.Length <= 0))
                    return;
                RawSecurityDescriptor sd = new RawSecurityDescriptor(sddlInput);
                Initialize(objectType, sd, server);
            }
            catch (Exception e)
            {
                throw new ReportingDataException("Errors.Extensions.GeneralSecurityDescriptorError", e);
            }
        }


        private void Initialize(ObjectType objectType, RawSecurityDescriptor rawSd, String server)
        {
            // SDDL is regenerated from the parsed descriptor, so it can differ in form from the
            // input string.
            SDDL = rawSd.GetSddlForm(AccessControlSections.All);

            if (rawSd.Owner != null && rawSd.Owner.Value != null)
            {
                Owner = new Trustee(rawSd.Owner.Value, server);
            }

            if (rawSd.Group != null && rawSd.Group.Value != null)
            {
                Group = new Trustee(rawSd.Group.Value, server);
            }

            RawAcl dacl = rawSd.DiscretionaryAcl;
            if (dacl != null)
            {
                PermissionsPresent = true;
                bool isDaclProtected = 
                    ((rawSd.ControlFlags & ControlFlags.DiscretionaryAclProtected) == ControlFlags.DiscretionaryAclProtected);
                Permissions = new SecurityDescriptorPermissions(objectType, dacl, isDaclProtected, server);
            }

            RawAcl sacl = rawSd.SystemAcl;
            // GPO descriptors never report auditing, even when a SACL is present.
            if (sacl == null || objectType == ObjectType.GPO)
            {
                AuditingPresent = false;
            }
            else
            {
                bool isSaclProtected = 
                    ((rawSd.ControlFlags & ControlFlags.SystemAclProtected) == ControlFlags.SystemAclProtected);
                AuditingPresent = true;
                Auditing = new SecurityDescriptorAuditing(objectType, sacl, isSaclProtected, server);
            }
        }

        private SecurityObjectType GetSecurityType(ObjectType objectType)
        {
            switch (objectType)
            {
                case ObjectType.File:
                    return SecurityObjectType.FileObject;

                case ObjectType.Registry:
                    return SecurityObjectType.RegistryKey;

                case ObjectType.Service:
                    return SecurityObjectType.Service;

                case ObjectType.GPO:
                    return SecurityObjectType.DSObject;

                case ObjectType.SoftwareInstallation:
                    return SecurityObjectType.DSObject;

                default:
                    return SecurityObjectType.Unknown;
            }
        }
    }

    /// <summary>
    /// This provides auditing settings applied to the object.
    /// </summary>
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Types/Security")]
    public class SecurityDescriptorAuditing
    {
        /// <summary>
        /// Indicates whether the security descriptor inherits from its parent.
        /// </summary>
        public bool InheritsFromParent
        {
            get;
            set;
        }

        /// <summary>
        /// Collection of auditing.
        /// </summary>
        [XmlElement("TrusteeAuditing")]
        public TrusteeAuditingEntry[] TrusteeAuditing
        {
            get;
            set;
        }

        public SecurityDescriptorAuditing()
        {
        }

        internal SecurityDescriptorAuditing(ObjectType objectType, RawAcl sacl, bool isProtected, String server)
        {
            // A protected ACL does not inherit from its parent.
            InheritsFromParent = !isProtected;
            // One audit entry per SACL ACE, in ACL order, with no grouping by trustee.
            TrusteeAuditing = new TrusteeAuditingEntry[sacl.Count];
            for (int aceCount = 0; aceCount < sacl.Count; aceCount++)
            {
                TrusteeAuditing[aceCount] = new TrusteeAuditingEntry(objectType, sacl[aceCount], server);
            }
        }
    }

    /// <summary>
    /// This provides permissions and auditing settings applied to the object.
    /// </summary>
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Types/Security")]
    public class SecurityDescriptorPermissions
    {
        /// <summary>
        /// Indicates whether the security descriptor inherits from its parent.
        /// </summary>
        public bool InheritsFromParent
        {
            get;
            set;
        }

        /// <summary>
        /// Collection of permissions.
        /// </summary>
        [XmlElement("TrusteePermissions")]
        public TrusteePermissionsEntry[] TrusteePermissions
        {
            get;
            set;
        }

        public SecurityDescriptorPermissions()
        {
        }

        internal SecurityDescriptorPermissions(ObjectType objectType, RawAcl dacl, bool isProtected, String server)
        {
            InheritsFromParent = !isProtected;

            // GPO DACLs are grouped per trustee. Other object types list each ACE as it stands.
            if (objectType == ObjectType.GPO)
            {
                // Do custom operation to store the trustee permissions as SDDL
                // allows duplicate entries for every unique sid. GPO too allows
                // duplicate entries and the data model keeps InheritsFromParent
                // as an attribute, which shows it doesn't split the permissions
                // entries according to ApplyToSelfOrNot.
                // 
                // So instead of parsing each ace (as done in below else block),
                // the aces are grouped per trustee, and the list attached to each
                // trustee is processed so that it doesn't have duplicate entries.
                // Each entry is built by analyzing all aces of the trustee and
                // returns the relevant grouped level, else it shows as custom.
                GpoTrusteeEntryCreator creator = new GpoTrusteeEntryCreator(dacl, server);

                // The array length matches the filtered trustee count, not the ACL's ACE count.
                TrusteePermissions = new TrusteePermissionsEntry[creator.GetCount()];

                for (int aceCount = 0; aceCount < creator.GetCount(); aceCount++)
                {
                    TrusteePermissions[aceCount] = creator.GetEntry(aceCount);
                }
            }
            else
            {
                // Assumes every DACL ACE is a KnownAce. The per-ACE constructor reads its access
                // mask directly.
                TrusteePermissions = new TrusteePermissionsEntry[dacl.Count];
                for (int aceCount = 0; aceCount < dacl.Count; aceCount++)
                {
                    TrusteePermissions[aceCount] = new TrusteePermissionsEntry(objectType, dacl[aceCount], server);
                }
            }
        }
    }

    /// <summary>
    /// XmlInclude lets the serializer handle both derived entry types where the base type is
    /// declared.
    /// </summary>
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Types/Security")]
    [XmlInclude(typeof(TrusteeAuditingEntry))]
    [XmlInclude(typeof(TrusteePermissionsEntry))]
    public class TrusteeAccessEntry
    {
        /// <summary>
        /// Matches the value of AceFlags.Inherited, so the two constructors agree on what counts as
        /// inherited.
        /// </summary>
        private const uint INHERITED_ACE = 0x000010;

        /// <summary>
        /// Trustee for which the ACE applies.
        /// </summary>
        public Trustee Trustee
        {
            get;
            set;
        }

        public AccessControlItemType Type
        {
            get;
            set;
        }

        /// <summary>
        /// Flag indicating whether the ACE has been inherited.
        /// </summary>
        public bool Inherited
        {
            get;
            set;
        }

        /// <summary>
        /// This is the standard set of audit restriction options.
        /// </summary>
        public Applicability Applicability
        {
            get;
            set;
        }

        /// <summary>
        /// This is the standard set of permission access options..
        /// </summary>
        [XmlElement("Standard", typeof(GroupedAccess))]
        public ArrayList Standard
        {
            get;
            set;
        }

        /// <summary>
        /// This is the specific set of permission/audit options.
        /// </summary>
        [XmlElement("Custom", typeof(IndividualAccess), IsNullable = false)]
        public ArrayList Custom
        {
            get;
            set;
        }

        /// <summary>
        /// Raw access mask.
        /// </summary>
        public uint AccessMask
        {
            get;
            set;
        }

        /// <summary>
        /// Represents further condition evaluation for conditional ACEs. 
        /// Value is undefined for other ACE types.
        /// </summary>
        public string Condition
        {
            get;
            set;
        }

        public TrusteeAccessEntry()
        {
        }

        internal TrusteeAccessEntry(GenericAce aceInfo)
        {
            Inherited = (aceInfo.AceFlags & AceFlags.Inherited) == AceFlags.Inherited;
            Applicability = new Applicability((uint)aceInfo.AceFlags);
        }

        /// <summary>
        /// This function is used to identify if the ACE is Inherited or not
        /// </summary>
        internal TrusteeAccessEntry(uint aceFlags)
        {
            // Used for merged GPO flags, where no single ACE is available.
            Inherited = (aceFlags & INHERITED_ACE) == INHERITED_ACE;
            Applicability = new Applicability(aceFlags);
        }

        /// <summary>
        /// Creates the appropriate AccessSpecifierCreator by object type.
        /// </summary>
        /// <param name="objectType">The type of the object.</param>
        /// <returns>The AccessSpecifierCreator to use.</returns>
        protected internal static AccessSpecifierCreator GetCreator(ObjectType objectType)
        {
            AccessSpecifierCreator creator;
            switch (objectType)
            {
                case ObjectType.File:
                    creator = new FileAccessSpecifierCreator();
                    break;

                case ObjectType.Registry:
                    creator = new RegistryAccessSpecifierCreator();
                    break;

                case ObjectType.Service:
                    creator = new ServiceAccessSpecifierCreator();
                    break;

                case ObjectType.GPO:
                case ObjectType.SoftwareInstallation:
                    creator = new SIAccessSpecifierCreator();
                    break;

                default:
                    creator = new FileAccessSpecifierCreator();
                    break;
            }
            creator.Reset();
            return creator;
        }
    }

    /// <summary>
    /// This provides audit settings for trustee on this object.
    /// </summary>
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Types/Security")]
    public class TrusteeAuditingEntry : TrusteeAccessEntry
    {
        public TrusteeAuditingEntry()
        {
        }

        internal TrusteeAuditingEntry(ObjectType objectType, GenericAce ace, String server)
            : base(ace)
        {
            KnownAce knownAce = ace as KnownAce;
            Standard = new ArrayList();
            Custom = new ArrayList();
            Trustee = (knownAce != null) ? new Trustee(knownAce.SecurityIdentifier.Value, server) : null;
            // The audit type comes from the ACE flags, not the ACE type, because audit success and
            // failure live in the flags.
            Type = new AuditType((uint)ace.AceFlags);
            AccessMask = (knownAce != null) ? (uint)knownAce.AccessMask : 0;
            AccessSpecifierCreator creator = GetCreator(objectType);
            uint mask = AccessMask;
            Object item;
            // The standard mappings use up bits of mask first, and the custom mappings then see
            // only the remaining bits. The two loops must stay in this order.
            while (creator.GetNextStandardItem(ace, ref mask, out item))
            {
                Standard.Add(item);
            }
            if (Standard.Count == 0)
            {
                // Null instead of empty, so the element is left out of the XML.
                Standard = null;
            }

            while (creator.GetNextCustomItem(ace, ref mask, out item))
            {
                Custom.Add(item);
            }
            if (Custom.Count == 0)
            {
                Custom = null;
            }
        }
    }

    /// <summary>
    /// This provides permission settings for trustee on this object.
    /// </summary>
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Types/Security")]
    public class TrusteePermissionsEntry : TrusteeAccessEntry
    {
        public TrusteePermissionsEntry()
        {
        }

        /// <summary>
        /// An entry built from grouped GPO rights. AccessMask is 0 because several ACEs were
        /// merged, and Custom stays null.
        /// </summary>
        internal TrusteePermissionsEntry(String sid, AllowType permission, uint aceFlags, String server)
            : base(aceFlags)
        {
            Standard = new ArrayList();
            Trustee = new Trustee(sid, server);
            Type = new PermissionType(permission);
            AccessMask = 0;
        }

        internal TrusteePermissionsEntry(ObjectType objectType, GenericAce ace, String server)
            : base(ace)
        {
            KnownAce knownAce = ace as KnownAce;
            Standard = new ArrayList();
            Custom = new ArrayList();
            Trustee = (knownAce != null) ? new Trustee(knownAce.SecurityIdentifier.Value, server) : null;
            // Throws for ACE types other than allow or deny.
            Type = new PermissionType((uint)ace.AceType);
            AccessMask = (uint)knownAce.AccessMask;
            AccessSpecifierCreator creator = GetCreator(objectType);
            uint mask = AccessMask;
            Object item;
            while (creator.GetNextStandardItem(ace, ref mask, out item))
            {
                Standard.Add(item);
            }
            if (Standard.Count == 0)
            {
                Standard = null;
            }

            while (creator.GetNextCustomItem(ace, ref mask, out item))
            {
                Custom.Add(item);
            }
            if (Custom.Count == 0)
            {
                Custom = null;
            }
        }
    }
    #endregion Security
}
