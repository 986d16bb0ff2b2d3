using System;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace MsGpo.Reporting.Security
{
    /// <summary>
    /// Collects every ACE of one trustee on a GPO and reduces them to one grouped level (edit
    /// security, edit, read, apply) or Custom. Each right stays Undetermined until an ACE names it.
    /// </summary>
    class GpoPermissions
    {
        public SecurityIdentifier trustee;
        AccessState readControl;
        AccessState list;
        AccessState readProp;
        AccessState writeProp;
        AccessState createChild;
        AccessState deleteChild;
        AccessState writeDac;
        AccessState writeOwner;
        AccessState delete;

        public uint aceFlags;
        readonly Guid GroupPolicyExtendedRight = new Guid("{EDACFD8F-FFB3-11D1-B41D-00A0C968F939}");
        AccessState applyGroupPolicy;

        AllowType permissionType;
        GPOGroupedAccess accessSpecifier;

        string m_Server;

        /// <summary>
        /// Initializes a new instance of the GPOPermission class by
        /// passing the type of ace (GenericAce) to constructor
        /// </summary>
        /// <param name="ace">Instance of GenericAce</param>
        internal GpoPermissions(GenericAce ace, string server)
        {
            // Undetermined marks a right that no ACE of this trustee mentions. The grouping checks
            // below depend on telling it apart from Allowed and Denied.
            readControl = list = readProp = writeProp = createChild = 
                deleteChild = writeDac = writeOwner = delete = applyGroupPolicy = AccessState.Undetermined;

            // Stays null for ACE kinds that carry no SID. GetPermissionsEntry reads trustee.Value,
            // so only KnownAce instances should reach here.
            trustee = (ace as KnownAce)?.SecurityIdentifier;
            aceFlags = 0;
            m_Server = server;
            Add(ace);
        }

        /// <summary>
        /// Adds GpoPermissions object with updated values.
        /// </summary>
        /// <param name="ace">Instance of GenericAce</param>
        internal void Add(GenericAce ace)
        {
            // Flags from all of the trustee's ACEs are merged, so one inherited or inherit-only
            // ACE marks the whole combined entry.
            aceFlags |= (byte)ace.AceFlags;
            // PermissionType throws for any ACE type other than allow or deny (plain or object).
            // Audit ACEs must therefore never be passed in.
            AccessState state = 
                ((AllowType)new PermissionType((uint)ace.AceType).Item == AllowType.Allow)    
                    ? AccessState.Allowed : AccessState.Denied;

            // A later ACE overwrites the state of every right it names. The result depends on the
            // order in which ACEs are added.
            int mask = (ace as KnownAce)?.AccessMask ?? 0;

            if ((mask & (int)ActiveDirectoryRights.ReadControl) != 0)
            {
                readControl = state;
            }
            if ((mask & (int)ActiveDirectoryRights.ListChildren) != 0)
            {
                list = state;
            }
            if ((mask & (int)ActiveDirectoryRights.ReadProperty) != 0)
            {
                readProp = state;
            }
            if ((mask & (int)ActiveDirectoryRights.WriteProperty) != 0)
            {
                writeProp = state;
            }
            if ((mask & (int)ActiveDirectoryRights.CreateChild) != 0)
            {
                createChild = state;
            }
            if ((mask & (int)ActiveDirectoryRights.DeleteChild) != 0)
            {
                deleteChild = state;
            }
            if ((mask & (int)ActiveDirectoryRights.WriteDacl) != 0)
            {
                writeDac = state;
            }
            if ((mask & (int)ActiveDirectoryRights.WriteOwner) != 0)
            {
                writeOwner = state;
            }
            if ((mask & (int)ActiveDirectoryRights.Delete) != 0)
            {
                delete = state;
            }
            // An object ACE counts as apply-group-policy only when its object type is the apply
            // extended right. A plain ACE with the extended-right bit counts for every extended
            // right.
            if ((mask & (int)ActiveDirectoryRights.ExtendedRight) != 0)
            {
                if (ace is ObjectAce objectAce)
                {
                    if (GroupPolicyExtendedRight == objectAce.ObjectAceType)
                    {
                        applyGroupPolicy = state;
                    }
                }
                else
                {
                    applyGroupPolicy = state;
                }
            }
        }

        /// <summary>
        /// This function returns object of TrusteePermissionsEntry by processing
        /// GPOPermissions object. Returns null if permissions are undetermined
        /// </summary>
        /// <returns>Instance of TrusteePermissionsEntry</returns>
        internal TrusteePermissionsEntry GetPermissionsEntry()
        {
            // AnalyzePermissions also sets accessSpecifier and permissionType, so it must run
            // before they are read below.
            if (!AnalyzePermissions())
            {
                return null;
            }

            bool applyGroupPolGrouped = false;

            // Apply is reported as a second standard item next to the main level, for example Read
            // plus Apply. It is skipped when the main level already is Apply.
            if (accessSpecifier != GPOGroupedAccess.ApplyGroupPolicy)
            {
                AccessState state = GetApplyGroupPolicy();
                if (state != AccessState.Undetermined)
                {
                    applyGroupPolGrouped = true;
                    // A Custom level has no state of its own, so the entry takes allow or deny
                    // from the apply right.
                    if (accessSpecifier == GPOGroupedAccess.Custom)
                    {
                        permissionType = GetPermissionTypeFromAccessState(state);
                    }
                }
            }

            TrusteePermissionsEntry permissionsEntry =
                new TrusteePermissionsEntry(trustee.Value, permissionType, aceFlags, m_Server);
            permissionsEntry.Standard.Add(new GroupedAccess(accessSpecifier));
            if (applyGroupPolGrouped)
            {
                permissionsEntry.Standard.Add(new GroupedAccess(GPOGroupedAccess.ApplyGroupPolicy));
            }

            return permissionsEntry;
        }

        /// <summary>
        /// This function returns whether permissions are undetermined or not.
        /// </summary>
        /// <returns>True for undetermined permissions else false</returns>
        internal bool IsUndetermined()
        {
            return (readControl == AccessState.Undetermined
                && list == AccessState.Undetermined
                && readProp == AccessState.Undetermined
                && writeProp == AccessState.Undetermined
                && createChild == AccessState.Undetermined
                && deleteChild == AccessState.Undetermined
                && writeDac == AccessState.Undetermined
                && writeOwner == AccessState.Undetermined
                && delete == AccessState.Undetermined
                && applyGroupPolicy == AccessState.Undetermined);
        }

        /// <summary>
        /// Determines whether we have enough and valid permissions for 'GPORead'
        /// </summary>
        /// <returns>Returns value of AccessState Enum</returns>
        private AccessState GetGPORead()
        {
            // Read needs read control, list and read property all equal and every write-type right
            // unmentioned. Apply may be unmentioned or equal to the others. Example: read, list
            // and readProp Allowed with writeProp Denied gives Undetermined.
            AccessState returnValue = readControl;
            if (readControl != returnValue ||
                list != returnValue ||
                readProp != returnValue ||
                writeProp != AccessState.Undetermined ||
                createChild != AccessState.Undetermined ||
                deleteChild != AccessState.Undetermined ||
                writeDac != AccessState.Undetermined ||
                writeOwner != AccessState.Undetermined ||
                delete != AccessState.Undetermined ||
                (applyGroupPolicy != returnValue && applyGroupPolicy != AccessState.Undetermined))
            {
                returnValue = AccessState.Undetermined;
            }
            return returnValue;
        }

        /// <summary>
        /// Determines whether we have enough and valid permissions for 'GPOEdit'
        /// </summary>
        /// <returns>Returns value of AccessState Enum</returns>
        private AccessState GetGPOEdit()
        {
            // Edit adds write property, create child and delete child to the read rights, all in
            // the same state. DACL, owner and delete rights must be unmentioned.
            AccessState returnValue = readControl;
            if (readControl != returnValue ||
                list != returnValue ||
                readProp != returnValue ||
                writeProp != returnValue ||
                createChild != returnValue ||
                deleteChild != returnValue ||
                writeDac != AccessState.Undetermined ||
                writeOwner != AccessState.Undetermined ||
                delete != AccessState.Undetermined ||
                (applyGroupPolicy != returnValue && applyGroupPolicy != AccessState.Undetermined))
            {
                returnValue = AccessState.Undetermined;
            }
            return returnValue;
        }

        /// <summary>
        /// Determines whether we have enough and valid permissions for 'GPOEdit_Security'.
        /// If true, we get allowed or denied depending upon grouped access to permissions.
        /// </summary>
        /// <returns>Returns value of AccessState Enum</returns>
        private AccessState GetGPOEditSecurity()
        {
            // Edit security needs all nine rights in the same single state. If read control is
            // itself Undetermined, the result is Undetermined, because the caller treats that as
            // no match.
            AccessState returnValue = readControl;
            if (readControl != returnValue ||
                list != returnValue ||
                readProp != returnValue ||
                writeProp != returnValue ||
                createChild != returnValue ||
                deleteChild != returnValue ||
                writeDac != returnValue ||
                writeOwner != returnValue ||
                delete != returnValue ||
                (applyGroupPolicy != returnValue && applyGroupPolicy != AccessState.Undetermined))
            {
                returnValue = AccessState.Undetermined;
            }
            return returnValue;
        }

        /// <summary>
        /// Determines whether for Apply_GroupPolicy, everything was same as GPORead.
        /// If true, AccessState is returned, else AccessState.Undetermined.
        /// </summary>
        /// <returns>Returns value of AccessState Enum</returns>
        private AccessState GetApplyGroupPolicy()
        {
            // Apply matches only when read control, list and read property share the apply right's
            // state. It ignores the write rights, which is why the callers check it separately
            // from the main level.
            AccessState returnValue = applyGroupPolicy;
            if (readControl != returnValue ||
                list != returnValue ||
                readProp != returnValue ||
                applyGroupPolicy != returnValue)
            {
                return AccessState.Undetermined;
            }
            return returnValue;
        }

        /// <summary>
        /// Maps AccessState to Allow or Deny 
        /// </summary>
        /// <param name="state">Instance of AccessState enum</param>
        /// <returns>Instance of AllowType</returns>
        private static AllowType GetPermissionTypeFromAccessState(AccessState state)
        {
            if (state == AccessState.Allowed)
            {
                return AllowType.Allow;
            }

            if (state == AccessState.Denied)
            {
                return AllowType.Deny;
            }

            // Undetermined has no allow/deny form. Callers reach this only after filtering out
            // Undetermined.
            throw new ReportingDataException("Errors.Extensions.GeneralSecurityDescriptorError", null, null, null);
        }

        /// <summary>
        /// Performs analysis for all the permissions within GpoPermission class and 
        /// accordingly sets AccessSpecifier and permissionType
        /// </summary>
        /// <returns>True if any AccessSpecifier matches, else false</returns>
        private bool AnalyzePermissions()
        {
            // All permissions are undetermined. So, there is no need to 
            // analyze further for AccessSpecifier, because no permissions were part of ace.
            if (IsUndetermined())
            {
                return false;
            }

            // Defaults that stay in force when no level matches: Custom and Allow.
            accessSpecifier = GPOGroupedAccess.Custom;
            permissionType = AllowType.Allow;

            // Check whether we get to GPOEdit_Security
            AccessState gpoEditSecurity = GetGPOEditSecurity();
            if (gpoEditSecurity != AccessState.Undetermined)
            {
                accessSpecifier = GPOGroupedAccess.Editdeletemodifysecurity;
                permissionType = GetPermissionTypeFromAccessState(gpoEditSecurity);
                return true;
            }

            // Check whether we get to GPOEdit
            AccessState gpoEdit = GetGPOEdit();
            if (gpoEdit != AccessState.Undetermined)
            {
                accessSpecifier = GPOGroupedAccess.EditSettings;
                permissionType = GetPermissionTypeFromAccessState(gpoEdit);
                return true;
            }

            // Check whether we get to GPORead
            AccessState gpoRead = GetGPORead();
            if (gpoRead != AccessState.Undetermined)
            {
                accessSpecifier = GPOGroupedAccess.Read;
                permissionType = GetPermissionTypeFromAccessState(gpoRead);
 
                // Check in case it is ApplyGroupPolicy
                if (GetApplyGroupPolicy() == gpoRead)
                {
                    accessSpecifier = GPOGroupedAccess.ApplyGroupPolicy;
                }
            }

            return true;
        }

    }
}
