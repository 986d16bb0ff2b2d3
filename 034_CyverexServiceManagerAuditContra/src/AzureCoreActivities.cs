/*
 * Defines fixed display strings for directory audit activities, grouped by category under a marker
 * comment per group, so other code can name an activity by constant instead of repeating literal
 * text. Nothing here runs: there are no methods, no shared mutable state and no call order, only
 * compile-time constants. Within each group the values appear in ordinal string order, and each
 * OpN suffix is the zero-based position of its value in that group; descriptively named members
 * take their slots without a number, so the numbering skips over them. Because these are const
 * fields, their values are baked into any assembly that uses them when it is compiled, so a
 * changed value reaches that assembly only after it is rebuilt.
 */
using System;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    /// <summary>
    /// Being static with only const members, the class holds no instance data, and each constant
    /// can serve as a case label in a switch, which a static readonly field could not.
    /// </summary>
    public static class AzureCoreActivities
    {
        //Contact
        public const string ContactOp0 = "Add contact";
        public const string ContactOp1 = "Delete contact";
        public const string ContactOp2 = "Update contact";

        //DeviceConfiguration
        public const string DeviceConfigurationOp0 = "Add device configuration";
        public const string DeviceConfigurationOp1 = "Delete device configuration";
        public const string DeviceConfigurationOp2 = "Update device configuration";

        //PermissionGrantPolicy
        public const string PermissionGrantPolicyOp0 = "Add permission grant policy";
        public const string PermissionGrantPolicyOp1 = "Delete permission grant policy";
        public const string PermissionGrantPolicyOp2 = "Update permission grant policy";

        //Device
        public const string DeviceOp0 = "Add device";
        public const string DeviceOp1 = "Add registered owner to device";
        public const string DeviceOp2 = "Add registered users to device";
        public const string DeviceOp3 = "Delete device";
        /// <summary>
        /// "Device no longer compliant" takes slot 4 because "Device" sorts after "Delete" ('v' is
        /// above 'l') and before "Remove".
        /// </summary>
        public const string DeviceOp4 = "Device no longer compliant";
        public const string DeviceOp5 = "Device no longer managed";
        public const string DeviceOp6 = "Remove registered owner from device";
        public const string DeviceOp7 = "Remove registered users from device";
        public const string DeviceOp8 = "Update device";

        //DirectoryManagement
        public const string DirectoryManagementOp0 = "Add partner to company";
        public const string DirectoryManagementOp1 = "Add unverified domain";
        public const string DirectoryManagementOp2 = "Add verified domain";
        public const string DirectoryManagementOp3 = "Create company";
        public const string DirectoryManagementOp4 = "Create company settings";
        public const string DirectoryManagementOp5 = "Delete company allowed data location";
        public const string DirectoryManagementOp6 = "Delete company settings";
        public const string DirectoryManagementOp7 = "Delete subscription";
        public const string DirectoryManagementOp8 = "Demote partner";
        public const string DirectoryManagementOp9 = "Directory deleted";
        public const string DirectoryManagementOp10 = "Directory deleted permanently";
        public const string DirectoryManagementOp11 = "Directory scheduled for deletion";
        public const string DirectoryManagementOp12 = "Get cross-cloud verification code for domain";
        public const string DirectoryManagementOp13 = "Promote company to partner";
        public const string DirectoryManagementOp14 = "Promote sub domain to root domain";
        public const string DirectoryManagementOp15 = "Remove partner from company";
        public const string DirectoryManagementOp16 = "Remove unverified domain";
        public const string DirectoryManagementOp17 = "Remove verified domain";
        /// <summary>
        /// Ordinal order puts uppercase before lowercase, so "Set Company Information", "Set
        /// DirSync...", "Set DirSyncEnabled..." and "Set Partnership" take slots 18 to 21, ahead of
        /// "Set accidental deletion threshold" at 22, since 'C', 'D' and 'P' all sort below 'a'.
        /// </summary>
        public const string DirectoryManagementOp18 = "Set Company Information";
        public const string DirectoryManagementOp19 = "Set DirSync feature";
        /// <summary>
        /// "Set DirSync feature" comes before this value because a space (0x20) sorts below 'E',
        /// which gives slots 19 and 20.
        /// </summary>
        public const string DirectoryManagementOp20 = "Set DirSyncEnabled flag";
        public const string DirectoryManagementOp21 = "Set Partnership";
        public const string DirectoryManagementOp22 = "Set accidental deletion threshold";
        public const string DirectoryManagementOp23 = "Set company allowed data location";
        public const string DirectoryManagementOp24 = "Set company multinational feature enabled";
        public const string DirectoryManagementOp25 = "Set directory feature on tenant";
        public const string DirectoryManagementOp26 = "Set domain authentication";
        public const string DirectoryManagementOp27 = "Set federation settings on domain";
        public const string DirectoryManagementOp28 = "Set password policy";
        public const string DirectoryManagementOp29 = "Update company";
        public const string DirectoryManagementOp30 = "Update company settings";
        public const string DirectoryManagementOp31 = "Update domain";
        public const string DirectoryManagementOp32 = "Verify domain";
        public const string DirectoryManagementOp33 = "Verify email verified domain";

        //GroupManagement
        public const string GroupManagementOp0 = "Add a deletion-marked app role assignment grant to group as part of link removal";
        /// <summary>
        /// This descriptive name holds slot 1, so the numbering jumps from Op0 to Op2. In the same
        /// way, AddMember and AddOwner hold slots 3 and 4, AppRoleRemove holds 12, and RemoveMember
        /// and RemoveOwner hold 14 and 15.
        /// </summary>
        public const string GroupManagementAppRoleAssign = "Add app role assignment to group";
        public const string GroupManagementOp2 = "Add group";
        public const string GroupManagementAddMember = "Add member to group";
        public const string GroupManagementAddOwner = "Add owner to group";
        public const string GroupManagementOp5 = "Assign label to group";
        public const string GroupManagementOp6 = "Create group settings";
        public const string GroupManagementOp7 = "Delete group";
        public const string GroupManagementOp8 = "Delete group settings";
        public const string GroupManagementOp9 = "Finish applying group based license to users";
        public const string GroupManagementOp10 = "Grant contextual consent to application";
        public const string GroupManagementOp11 = "Hard Delete group";
        public const string GroupManagementAppRoleRemove = "Remove app role assignment from group";
        public const string GroupManagementOp13 = "Remove label from group";
        public const string GroupManagementRemoveMember = "Remove member from group";
        public const string GroupManagementRemoveOwner = "Remove owner from group";
        /// <summary>
        /// This value spells "Group" with a capital G, while the other values in the group use
        /// "group", so an exact, case-sensitive comparison with "Restore group" does not match.
        /// </summary>
        public const string GroupManagementOp16 = "Restore Group";
        public const string GroupManagementOp17 = "Set group license";
        public const string GroupManagementOp18 = "Set group to be managed by user";
        public const string GroupManagementOp19 = "Start applying group based license to users";
        public const string GroupManagementOp20 = "Trigger group license recalculation";
        public const string GroupManagementOp21 = "Update group";
        public const string GroupManagementOp22 = "Update group settings";

        //Label
        public const string LabelOp0 = "Add label";
        public const string LabelOp1 = "Delete label";
        public const string LabelOp2 = "Update label";

        //AuthorizationPolicy
        public const string AuthorizationPolicyOp0 = "Update authorization policy";

        //ApplicationManagement
        public const string ApplicationManagementOp0 = "Add OAuth2PermissionGrant";
        /// <summary>
        /// "Add OAuth2PermissionGrant" holds slot 0 and this value holds slot 1 because 'O' sorts
        /// below 'a'.
        /// </summary>
        public const string ApplicationManagementOp1 = "Add a deletion-marked app role assignment grant to service principal as part of link removal";
        public const string ApplicationManagementAppRoleAssign = "Add app role assignment to service principal";
        public const string ApplicationManagementOp3 = "Add application";
        public const string ApplicationManagementOp4 = "Add delegated permission grant";
        public const string ApplicationManagementOp5 = "Add owner to application";
        public const string ApplicationManagementOp6 = "Add owner to service principal";
        public const string ApplicationManagementOp7 = "Add policy to application";
        public const string ApplicationManagementOp8 = "Add policy to service principal";
        public const string ApplicationManagementOp9 = "Add service principal";
        public const string ApplicationManagementOp10 = "Add service principal credentials";
        public const string ApplicationManagementOp11 = "Cancel application update with safe rollout";
        public const string ApplicationManagementOp12 = "Complete application update after safe rollout";
        public const string ApplicationManagementOp13 = "Consent to application";
        public const string ApplicationManagementOp14 = "Delete application";
        public const string ApplicationManagementOp15 = "Hard Delete application";
        public const string ApplicationManagementOp16 = "Remove OAuth2PermissionGrant";
        public const string ApplicationManagementAppRoleRemove = "Remove app role assignment from service principal";
        public const string ApplicationManagementOp18 = "Remove delegated permission grant";
        public const string ApplicationManagementOp19 = "Remove owner from application";
        public const string ApplicationManagementOp20 = "Remove owner from service principal";
        public const string ApplicationManagementOp21 = "Remove policy from application";
        public const string ApplicationManagementOp22 = "Remove policy from service principal";
        public const string ApplicationManagementOp23 = "Remove service principal";
        public const string ApplicationManagementOp24 = "Remove service principal credentials";
        public const string ApplicationManagementOp25 = "Restore application";
        public const string ApplicationManagementOp26 = "Revoke consent";
        public const string ApplicationManagementOp27 = "Update application";
        public const string ApplicationManagementOp28 = "Update application with safe rollout";
        /// <summary>
        /// The separator is an en dash (U+2013), not a hyphen, so text typed with '-' does not
        /// equal this value. The en dash also sorts above 'w', which places this value after Op28.
        /// </summary>
        public const string ApplicationManagementOp29 = "Update application – Certificates and secrets management";
        /// <summary>
        /// The same text is also the value of UserManagementOp23, so a match on the string alone
        /// cannot show which of the two categories an entry belongs to; the category has to come
        /// from elsewhere.
        /// </summary>
        public const string ApplicationManagementOp30 = "Update external secrets";
        public const string ApplicationManagementOp31 = "Update service principal";

        //KerberosDomain
        public const string KerberosDomainOp0 = "Add kerberos domain";
        public const string KerberosDomainOp1 = "Delete kerberos domain";
        public const string KerberosDomainOp2 = "Restore kerberos domain";
        public const string KerberosDomainOp3 = "Update kerberos domain";

        //Policy
        public const string PolicyOp0 = "Add owner to policy";
        public const string PolicyOp1 = "Add policy";
        public const string PolicyOp2 = "Delete policy";
        public const string PolicyOp3 = "Remove owner from policy";
        public const string PolicyOp4 = "Remove policy credentials";
        public const string PolicyOp5 = "Update policy";

        //AdministrativeUnit
        public const string AdministrativeUnitAdd = "Add administrative unit";
        public const string AdministrativeUnitAddMember = "Add member to administrative unit";
        public const string AdministrativeUnitDelete = "Delete administrative unit";
        public const string AdministrativeUnitRemoveMember = "Remove member from administrative unit";
        public const string AdministrativeUnitUpdate = "Update administrative unit";

        //UserManagement
        public const string UserManagementOp0 = "Add a deletion-marked app role assignment grant to user as part of link removal";
        /// <summary>
        /// The descriptive names in this group fill slots 1, 4, 11, 13, 15, 20 and 22, which is why
        /// the numbered members skip those positions.
        /// </summary>
        public const string UserManagementAppRoleAssign = "Add app role assignment grant to user";
        public const string UserManagementOp2 = "Add user";
        public const string UserManagementOp3 = "Add users strong authentication phone app detail";
        public const string UserManagementChangeLicense = "Change user license";
        public const string UserManagementOp5 = "Change user password";
        public const string UserManagementOp6 = "Convert federated user to managed";
        public const string UserManagementOp7 = "Create application password for user";
        public const string UserManagementOp8 = "Delete application password for user";
        public const string UserManagementOp9 = "Delete user";
        /// <summary>
        /// "Disable Strong Authentication" comes before "Disable account" (slots 10 and 11) because
        /// 'S' sorts below 'a'; the Enable pair at slots 12 and 13 follows the same rule.
        /// </summary>
        public const string UserManagementOp10= "Disable Strong Authentication";
        public const string UserManagementDisableAccount = "Disable account";
        public const string UserManagementOp12 = "Enable Strong Authentication";
        public const string UserManagementEnableAccount = "Enable account";
        public const string UserManagementOp14 = "Hard Delete user";
        public const string UserManagementAppRoleRemove = "Remove app role assignment from user";
        public const string UserManagementOp16 = "Remove users strong authentication phone app detail";
        public const string UserManagementOp17 = "Reset user password";
        public const string UserManagementOp18 = "Restore user";
        public const string UserManagementOp19 = "Set force change user password";
        public const string UserManagementSetManager = "Set user manager";
        public const string UserManagementOp21 = "Set users oath token metadata enabled";
        /// <summary>
        /// UpdateTokenTimestamp takes slot 22, ahead of "Update external secrets" at 23, because
        /// 'S' sorts below 'e'.
        /// </summary>
        public const string UserManagementUpdateTokenTimestamp = "Update StsRefreshTokenValidFrom Timestamp";
        public const string UserManagementOp23 = "Update external secrets";
        public const string UserManagementOp24 = "Update user";

        //RoleManagement
        public const string RoleManagementOp0 = "Add EligibleRoleAssignement to RoleDefinition";
        public const string RoleManagementOp1 = "Add eligible member to role";
        public const string RoleManagementAddMember = "Add member to role";
        public const string RoleManagementOp3 = "Add role assignment to role definition";
        public const string RoleManagementOp4 = "Add role definition";
        public const string RoleManagementOp5 = "Add role from template";
        /// <summary>
        /// AddScopedMember fills slot 6, between "Add role from template" and "Delete role
        /// definition".
        /// </summary>
        public const string RoleManagementAddScopedMember = "Add scoped member to role";
        public const string RoleManagementOp7 = "Delete role definition";
        public const string RoleManagementOp8 = "Remove EligibleRoleAssignement from RoleDefinition";
        public const string RoleManagementOp9 = "Remove eligible member from role";
        public const string RoleManagementRemoveMember = "Remove member from role";
        public const string RoleManagementOp11 = "Remove role assignment from role definition";
        /// <summary>
        /// RemoveScopedMember fills slot 12, after "Remove role assignment..." at 11, because
        /// "role" sorts before "scoped".
        /// </summary>
        public const string RoleManagementRemoveScopedMember = "Remove scoped member from role";
        public const string RoleManagementOp13 = "Update role";
        /// <summary>
        /// "Update role" at slot 13 is a prefix of this value, and a shorter prefix sorts first in
        /// ordinal order, so this value closes the group at slot 14.
        /// </summary>
        public const string RoleManagementOp14 = "Update role definition";
    }
}
