namespace Cyverex.ServiceManager.Audit.Contracts
{
    /// <summary>
    /// Contains all the member definitions of CoreDirectoryService activities.
    /// </summary>
    public static class CoreDirectoryActivity
    {
        /// <summary>
        /// AdministrativeUnit
        /// </summary>
        public static class AdministrativeUnit
        {
            /// <summary>
            /// Add administrative unit
            /// </summary>
            public const string Add = "Add administrative unit";
            /// <summary>
            /// Add member to administrative unit
            /// </summary>
            public const string AddMemberToAdministrativeUnit = "Add member to administrative unit";
            /// <summary>
            /// Add member to restricted management administrative unit
            /// </summary>
            public const string AddMemberToRestrictedManagementAdministrativeUnit = "Add member to restricted management administrative unit";
            /// <summary>
            /// Delete administrative unit
            /// </summary>
            public const string Delete = "Delete administrative unit";
            /// <summary>
            /// Hard Delete administrative unit
            /// </summary>
            public const string HardDeleteAdministrativeUnit = "Hard Delete administrative unit";
            /// <summary>
            /// Remove member from administrative unit
            /// </summary>
            public const string RemoveMemberFromAdministrativeUnit = "Remove member from administrative unit";
            /// <summary>
            /// Remove member from restricted management administrative unit
            /// </summary>
            public const string RemoveMemberFromRestrictedManagementAdministrativeUnit = "Remove member from restricted management administrative unit";
            /// <summary>
            /// Update administrative unit
            /// </summary>
            public const string Update = "Update administrative unit";
        }

        /// <summary>
        /// Agreement
        /// </summary>
        public static class Agreement
        {
            /// <summary>
            /// Add agreement
            /// </summary>
            public const string Add = "Add agreement";
            /// <summary>
            /// Delete agreement
            /// </summary>
            public const string Delete = "Delete agreement";
            /// <summary>
            /// Hard delete agreement
            /// </summary>
            public const string HardDeleteAgreement = "Hard delete agreement";
            /// <summary>
            /// Update agreement
            /// </summary>
            public const string Update = "Update agreement";
        }

        /// <summary>
        /// Application
        /// </summary>
        public static class Application
        {
            /// <summary>
            /// Add a deletion-marked app role assignment grant to service principal as part of link removal
            /// </summary>
            public const string AddDeletionMarkedAppRoleAssignmentToServicePrincipal = "Add a deletion-marked app role assignment grant to service principal as part of link removal";
            /// <summary>
            /// Add app role assignment to service principal
            /// </summary>
            public const string AddAppRoleToPrincipal = "Add app role assignment to service principal";
            /// <summary>
            /// Add application
            /// </summary>
            public const string Add = "Add application";
            /// <summary>
            /// Add delegated permission grant
            /// </summary>
            public const string AddDelegatedPermissionGrant = "Add delegated permission grant";
            /// <summary>
            /// Add owner to application
            /// </summary>
            public const string AddOwnerToApplication = "Add owner to application";
            /// <summary>
            /// Add owner to service principal
            /// </summary>
            public const string AddOwnerToServicePrincipal = "Add owner to service principal";
            /// <summary>
            /// Add policy to application
            /// </summary>
            public const string AddPolicyToApplication = "Add policy to application";
            /// <summary>
            /// Add policy to service principal
            /// </summary>
            public const string AddPolicyToServicePrincipal = "Add policy to service principal";
            /// <summary>
            /// Add service principal
            /// </summary>
            public const string AddServicePrincipal = "Add service principal";
            /// <summary>
            /// Add service principal credentials
            /// </summary>
            public const string AddServicePrincipalCredentials = "Add service principal credentials";
            /// <summary>
            /// Cancel application update with safe rollout
            /// </summary>
            public const string CancelApplicationUpdateWithSafeRollout = "Cancel application update with safe rollout";
            /// <summary>
            /// Complete application update after safe rollout
            /// </summary>
            public const string CompleteApplicationUpdateAfterSafeRollout = "Complete application update after safe rollout";
            /// <summary>
            /// Consent to application
            /// </summary>
            public const string ConsentToApplication = "Consent to application";
            /// <summary>
            /// Delete application
            /// </summary>
            public const string Delete = "Delete application";
            /// <summary>
            /// Hard Delete application
            /// </summary>
            public const string HardDeleteApplication = "Hard Delete application";
            /// <summary>
            /// Hard delete service principal
            /// </summary>
            public const string HardDeleteServicePrincipal = "Hard delete service principal";
            /// <summary>
            /// Remove app role assignment from service principal
            /// </summary>
            public const string RemoveAppRoleFromPrincipal = "Remove app role assignment from service principal";
            /// <summary>
            /// Removing a delegated permission grant from a service principal.
            /// </summary>
            public const string RemoveDelegatedPermissionGrant = "Remove delegated permission grant";
            /// <summary>
            /// Remove owner from application
            /// </summary>
            public const string RemoveOwnerFromApplication = "Remove owner from application";
            /// <summary>
            /// Remove owner from service principal
            /// </summary>
            public const string RemoveOwnerFromServicePrincipal = "Remove owner from service principal";
            /// <summary>
            /// Remove policy from application
            /// </summary>
            public const string RemovePolicyFromApplication = "Remove policy from application";
            /// <summary>
            /// Remove policy from service principal
            /// </summary>
            public const string RemovePolicyFromServicePrincipal = "Remove policy from service principal";
            /// <summary>
            /// Remove service principal
            /// </summary>
            public const string RemoveServicePrincipal = "Remove service principal";
            /// <summary>
            /// Remove service principal credentials
            /// </summary>
            public const string RemoveServicePrincipalCredentials = "Remove service principal credentials";
            /// <summary>
            /// Restore application
            /// </summary>
            public const string Restore = "Restore application";
            /// <summary>
            /// Restore service principal
            /// </summary>
            public const string RestoreServicePrincipal = "Restore service principal";
            /// <summary>
            /// Revoke consent
            /// </summary>
            public const string RevokeConsent = "Revoke consent";
            /// <summary>
            /// Set verified publisher
            /// </summary>
            public const string SetVerifiedPublisher = "Set verified publisher";
            /// <summary>
            /// Unset verified publisher
            /// </summary>
            public const string UnsetVerifiedPublisher = "Unset verified publisher";
            /// <summary>
            /// Update application
            /// </summary>
            public const string Update = "Update application";
            /// <summary>
            /// Update application – Certificates and secrets management
            /// </summary>
            public const string UpdateApplicationCertificatesAndSecretsManagement = "Update application – Certificates and secrets management ";
            /// <summary>
            /// Update application with safe rollout
            /// </summary>
            public const string UpdateApplicationWithSafeRollout = "Update application with safe rollout";
            /// <summary>
            /// Update external secrets
            /// </summary>
            public const string UpdateExternalSecrets = "Update external secrets";
            /// <summary>
            /// Update service principal
            /// </summary>
            public const string UpdateServicePrincipal = "Update service principal";
        }

        /// <summary>
        /// Attribute
        /// </summary>
        public static class Attribute
        {
            /// <summary>
            /// Add an attribute set
            /// </summary>
            public const string AddAnAttributeSet = "Add an attribute set";
            /// <summary>
            /// Add custom security attribute definition in an attribute set
            /// </summary>
            public const string AddCustomSecurityAttributeDefinition = "Add custom security attribute definition in an attribute set";
            /// <summary>
            /// Update an attribute set
            /// </summary>
            public const string UpdateAnAttributeSet = "Update an attribute set";
            /// <summary>
            /// Update attribute values assigned to a servicePrincipal
            /// </summary>
            public const string UpdateAttributeValuesAssignedToServicePrincipal = "Update attribute values assigned to a servicePrincipal";
            /// <summary>
            /// Update attribute values assigned to a user
            /// </summary>
            public const string UpdateAttributeValuesAssignedToUser = "Update attribute values assigned to a user";
            /// <summary>
            /// Update custom security attribute definition in an attribute set
            /// </summary>
            public const string UpdateCustomSecurityAttributeDefinition = "Update custom security attribute definition in an attribute set";
        }

        /// <summary>
        /// AuthorizationPolicy
        /// </summary>
        public static class AuthorizationPolicy
        {
            /// <summary>
            /// Update authorization policy
            /// </summary>
            public const string Update = "Update authorization policy";
        }

        /// <summary>
        /// CertificateBasedAuthConfiguration
        /// </summary>
        public static class CertificateBasedAuthConfiguration
        {
            /// <summary>
            /// Add CertificateBasedAuthConfiguration
            /// </summary>
            public const string Add = "Add CertificateBasedAuthConfiguration";
            /// <summary>
            /// Delete CertificateBasedAuthConfiguration
            /// </summary>
            public const string Delete = "Delete CertificateBasedAuthConfiguration";
        }

        /// <summary>
        /// Contact
        /// </summary>
        public static class Contact
        {
            /// <summary>
            /// Add contact
            /// </summary>
            public const string Add = "Add contact";
            /// <summary>
            /// Delete contact
            /// </summary>
            public const string Delete = "Delete contact";
            /// <summary>
            /// Update contact
            /// </summary>
            public const string Update = "Update contact";
        }

        /// <summary>
        /// CrossTenantAccessSettings
        /// </summary>
        public static class CrossTenantAccessSettings
        {
            /// <summary>
            /// Add a partner to cross-tenant access setting
            /// </summary>
            public const string AddPartnerToCrossTenantAccessSetting = "Add a partner to cross-tenant access setting";
            /// <summary>
            /// Delete partner specific cross-tenant access setting
            /// </summary>
            public const string DeletePartnerSpecificCrossTenantAccessSetting = "Delete partner specific cross-tenant access setting";
            /// <summary>
            /// Reset the cross-tenant access default setting
            /// </summary>
            public const string ResetCrossTenantAccessDefaultSetting = "Reset the cross-tenant access default setting";
            /// <summary>
            /// Update a partner cross-tenant access setting
            /// </summary>
            public const string UpdatePartnerCrossTenantAccessSetting = "Update a partner cross-tenant access setting";
            /// <summary>
            /// Update the company default cross-tenant access setting
            /// </summary>
            public const string UpdateCompanyDefaultCrossTenantAccessSetting = "Update the company default cross-tenant access setting";
        }

        /// <summary>
        /// Device
        /// </summary>
        public static class Device
        {
            /// <summary>
            /// Add device
            /// </summary>
            public const string Add = "Add device";
            /// <summary>
            /// Add registered owner to device
            /// </summary>
            public const string AddRegisteredOwnerToDevice = "Add registered owner to device";
            /// <summary>
            /// Add registered users to device
            /// </summary>
            public const string AddRegisteredUsersToDevice = "Add registered users to device";
            /// <summary>
            /// Delete device
            /// </summary>
            public const string Delete = "Delete device";
            /// <summary>
            /// Updates triggered as a result of a specific device compliance check
            /// </summary>
            public const string DeviceNoLongerCompliant = "Device no longer compliant";
            /// <summary>
            /// Updates triggered as a result of disassociation from an MDM source, including disable and remove based on policy (whether it is a bulk or per-device action or background process)
            /// </summary>
            public const string DeviceNoLongerManaged = "Device no longer managed";
            /// <summary>
            /// Remove registered owner from device
            /// </summary>
            public const string RemoveRegisteredOwnerFromDevice = "Remove registered owner from device";
            /// <summary>
            /// Remove registered users from device
            /// </summary>
            public const string RemoveRegisteredUsersFromDevice = "Remove registered users from device";
            /// <summary>
            /// Update device
            /// </summary>
            public const string Update = "Update device";
        }

        /// <summary>
        /// DeviceConfiguration
        /// </summary>
        public static class DeviceConfiguration
        {
            /// <summary>
            /// Add device configuration
            /// </summary>
            public const string Add = "Add device configuration";
            /// <summary>
            /// Delete device configuration
            /// </summary>
            public const string Delete = "Delete device configuration";
            /// <summary>
            /// Update device configuration
            /// </summary>
            public const string Update = "Update device configuration";
        }

        /// <summary>
        /// DeviceTemplate
        /// </summary>
        public static class DeviceTemplate
        {
            /// <summary>
            /// Add Device from DeviceTemplate
            /// </summary>
            public const string AddDeviceFromDeviceTemplate = "Add Device from DeviceTemplate";
            /// <summary>
            /// Add DeviceTemplate
            /// </summary>
            public const string Add = "Add DeviceTemplate";
            /// <summary>
            /// Delete DeviceTemplate
            /// </summary>
            public const string Delete = "Delete DeviceTemplate";
        }

        /// <summary>
        /// Directory
        /// </summary>
        public static class Directory
        {
            /// <summary>
            /// Add partner to company
            /// </summary>
            public const string AddPartnerToCompany = "Add partner to company";
            /// <summary>
            /// Add sharedEmailDomainInvitation
            /// </summary>
            public const string AddSharedEmailDomainInvitation = "Add sharedEmailDomainInvitation";
            /// <summary>
            /// Add unverified domain
            /// </summary>
            public const string AddUnverifiedDomain = "Add unverified domain";
            /// <summary>
            /// Add verified domain
            /// </summary>
            public const string AddVerifiedDomain = "Add verified domain";
            /// <summary>
            /// Create company
            /// </summary>
            public const string CreateCompany = "Create company";
            /// <summary>
            /// Create Company
            /// </summary>
            public const string CreateCompany2 = "Create Company";
            /// <summary>
            /// Create company settings
            /// </summary>
            public const string CreateCompanySettings = "Create company settings";
            /// <summary>
            /// Delete company allowed data location
            /// </summary>
            public const string DeleteCompanyAllowedDataLocation = "Delete company allowed data location";
            /// <summary>
            /// Delete company settings
            /// </summary>
            public const string DeleteCompanySettings = "Delete company settings";
            /// <summary>
            /// Delete subscription
            /// </summary>
            public const string DeleteSubscription = "Delete subscription";
            /// <summary>
            /// Demote partner
            /// </summary>
            public const string DemotePartner = "Demote partner";
            /// <summary>
            /// Directory deleted
            /// </summary>
            public const string DirectoryDeleted = "Directory deleted";
            /// <summary>
            /// Directory deleted permanently
            /// </summary>
            public const string DirectoryDeletedPermanently = "Directory deleted permanently";
            /// <summary>
            /// Directory scheduled for deletion (Lifecycle)
            /// </summary>
            public const string DirectoryScheduledForDeletionLifecycle = "Directory scheduled for deletion (Lifecycle)";
            /// <summary>
            /// Directory scheduled for deletion (UserRequest)
            /// </summary>
            public const string DirectoryScheduledForDeletionUserRequest = "Directory scheduled for deletion (UserRequest)";
            /// <summary>
            /// Get cross-cloud verification code for domain
            /// </summary>
            public const string GetCrossCloudVerificationCodeForDomain = "Get cross-cloud verification code for domain";
            /// <summary>
            /// Promote company to partner
            /// </summary>
            public const string PromoteCompanyToPartner = "Promote company to partner";
            /// <summary>
            /// Promote sub domain to root domain
            /// </summary>
            public const string PromoteSubDomainToRootDomain = "Promote sub domain to root domain";
            /// <summary>
            /// Remove partner from company
            /// </summary>
            public const string RemovePartnerFromCompany = "Remove partner from company";
            /// <summary>
            /// Remove sharedEmailDomain
            /// </summary>
            public const string RemoveSharedEmailDomain = "Remove sharedEmailDomain";
            /// <summary>
            /// Remove sharedEmailDomainInvitation
            /// </summary>
            public const string RemoveSharedEmailDomainInvitation = "Remove sharedEmailDomainInvitation";
            /// <summary>
            /// Remove unverified domain
            /// </summary>
            public const string RemoveUnverifiedDomain = "Remove unverified domain";
            /// <summary>
            /// Remove verified domain
            /// </summary>
            public const string RemoveVerifiedDomain = "Remove verified domain";
            /// <summary>
            /// Schedule Add sharedEmailDomain
            /// </summary>
            public const string ScheduleAddSharedEmailDomain = "Schedule Add sharedEmailDomain";
            /// <summary>
            /// Schedule Remove sharedEmailDomain
            /// </summary>
            public const string ScheduleRemoveSharedEmailDomain = "Schedule Remove sharedEmailDomain";
            /// <summary>
            /// Set accidental deletion threshold
            /// </summary>
            public const string SetAccidentalDeletionThreshold = "Set accidental deletion threshold";
            /// <summary>
            /// Set company allowed data location
            /// </summary>
            public const string SetCompanyAllowedDataLocation = "Set company allowed data location";
            /// <summary>
            /// Set Company Information
            /// </summary>
            public const string SetCompanyInformation = "Set Company Information";
            /// <summary>
            /// Set company multinational feature enabled
            /// </summary>
            public const string SetCompanyMultinationalFeatureEnabled = "Set company multinational feature enabled";
            /// <summary>
            /// Set directory feature on tenant
            /// </summary>
            public const string SetDirectoryFeatureOnTenant = "Set directory feature on tenant";
            /// <summary>
            /// Set DirSync feature
            /// </summary>
            public const string SetDirSyncFeature = "Set DirSync feature";
            /// <summary>
            /// Set DirSyncEnabled flag
            /// </summary>
            public const string SetDirSyncEnabledFlag = "Set DirSyncEnabled flag";
            /// <summary>
            /// Set domain authentication
            /// </summary>
            public const string SetDomainAuthentication = "Set domain authentication";
            /// <summary>
            /// Set federation settings on domain
            /// </summary>
            public const string SetFederationSettingsOnDomain = "Set federation settings on domain";
            /// <summary>
            /// Set Partnership
            /// </summary>
            public const string SetPartnership = "Set Partnership";
            /// <summary>
            /// Set password policy
            /// </summary>
            public const string SetPasswordPolicy = "Set password policy";
            /// <summary>
            /// Update company
            /// </summary>
            public const string UpdateCompany = "Update company";
            /// <summary>
            /// Update company settings
            /// </summary>
            public const string UpdateCompanySettings = "Update company settings";
            /// <summary>
            /// Update domain
            /// </summary>
            public const string UpdateDomain = "Update domain";
            /// <summary>
            /// Update sharedEmailDomain
            /// </summary>
            public const string UpdateSharedEmailDomain = "Update sharedEmailDomain";
            /// <summary>
            /// Update sharedEmailDomainInvitation
            /// </summary>
            public const string UpdateSharedEmailDomainInvitation = "Update sharedEmailDomainInvitation";
            /// <summary>
            /// Verify domain
            /// </summary>
            public const string VerifyDomain = "Verify domain";
            /// <summary>
            /// Verify email verified domain
            /// </summary>
            public const string VerifyEmailVerifiedDomain = "Verify email verified domain";
        }

        /// <summary>
        /// ExternalUserProfile
        /// </summary>
        public static class ExternalUserProfile
        {
            /// <summary>
            /// Create ExternalUserProfile
            /// </summary>
            public const string CreateExternalUserProfile = "Create ExternalUserProfile";
            /// <summary>
            /// Delete ExternalUserProfile
            /// </summary>
            public const string Delete = "Delete ExternalUserProfile";
            /// <summary>
            /// Hard Delete ExternalUserProfile
            /// </summary>
            public const string HardDeleteExternalUserProfile = "Hard Delete ExternalUserProfile";
        }

        /// <summary>
        /// Group
        /// </summary>
        public static class Group
        {
            /// <summary>
            /// Add a deletion-marked app role assignment grant to group as part of link removal
            /// </summary>
            public const string AddDeletionMarkedAppRoleAssignmentToGroup = "Add a deletion-marked app role assignment grant to group as part of link removal";
            /// <summary>
            /// Add app role assignment to group
            /// </summary>
            public const string AddAppRoleAssignmentToGroup = "Add app role assignment to group";
            /// <summary>
            /// Add group
            /// </summary>
            public const string Add = "Add group";
            /// <summary>
            /// Add member to group
            /// </summary>
            public const string AddMemberToGroup = "Add member to group";
            /// <summary>
            /// Add owner to group
            /// </summary>
            public const string AddOwnerToGroup = "Add owner to group";
            /// <summary>
            /// Assign label to group
            /// </summary>
            public const string AssignLabelToGroup = "Assign label to group";
            /// <summary>
            /// Create group settings
            /// </summary>
            public const string CreateGroupSettings = "Create group settings";
            /// <summary>
            /// Delete group
            /// </summary>
            public const string Delete = "Delete group";
            /// <summary>
            /// Delete group settings
            /// </summary>
            public const string DeleteGroupSettings = "Delete group settings";
            /// <summary>
            /// Finish applying group based license to users
            /// </summary>
            public const string FinishApplyingGroupBasedLicenseToUsers = "Finish applying group based license to users";
            /// <summary>
            /// Grant contextual consent to application
            /// </summary>
            public const string GrantContextualConsentToApplication = "Grant contextual consent to application";
            /// <summary>
            /// Hard Delete group
            /// </summary>
            public const string HardDeleteGroup = "Hard Delete group";
            /// <summary>
            /// Remove app role assignment from group
            /// </summary>
            public const string RemoveAppRoleAssignmentFromGroup = "Remove app role assignment from group";
            /// <summary>
            /// Remove label from group
            /// </summary>
            public const string RemoveLabelFromGroup = "Remove label from group";
            /// <summary>
            /// Remove member from group
            /// </summary>
            public const string RemoveMemberFromGroup = "Remove member from group";
            /// <summary>
            /// Remove owner from group
            /// </summary>
            public const string RemoveOwnerFromGroup = "Remove owner from group";
            /// <summary>
            /// Restore Group
            /// </summary>
            public const string Restore = "Restore Group";
            /// <summary>
            /// Set group license
            /// </summary>
            public const string SetGroupLicense = "Set group license";
            /// <summary>
            /// Set group to be managed by user
            /// </summary>
            public const string SetGroupToBeManagedByUser = "Set group to be managed by user";
            /// <summary>
            /// Start applying group based license to users
            /// </summary>
            public const string StartApplyingGroupBasedLicenseToUsers = "Start applying group based license to users";
            /// <summary>
            /// Trigger group license recalculation
            /// </summary>
            public const string TriggerGroupLicenseRecalculation = "Trigger group license recalculation";
            /// <summary>
            /// Update group
            /// </summary>
            public const string Update = "Update group";
            /// <summary>
            /// Update group settings
            /// </summary>
            public const string UpdateGroupSettings = "Update group settings";
        }

        /// <summary>
        /// KerberosDomain
        /// </summary>
        public static class KerberosDomain
        {
            /// <summary>
            /// Add kerberos domain
            /// </summary>
            public const string Add = "Add kerberos domain";
            /// <summary>
            /// Delete kerberos domain
            /// </summary>
            public const string Delete = "Delete kerberos domain";
            /// <summary>
            /// Restore kerberos domain
            /// </summary>
            public const string Restore = "Restore kerberos domain";
            /// <summary>
            /// Update kerberos domain
            /// </summary>
            public const string Update = "Update kerberos domain";
        }

        /// <summary>
        /// Label
        /// </summary>
        public static class Label
        {
            /// <summary>
            /// Add label
            /// </summary>
            public const string Add = "Add label";
            /// <summary>
            /// Delete label
            /// </summary>
            public const string Delete = "Delete label";
            /// <summary>
            /// Update label
            /// </summary>
            public const string Update = "Update label";
        }

        /// <summary>
        /// PendingExternalUserProfile
        /// </summary>
        public static class PendingExternalUserProfile
        {
            /// <summary>
            /// Create PendingExternalUserProfile
            /// </summary>
            public const string CreatePendingExternalUserProfile = "Create PendingExternalUserProfile";
            /// <summary>
            /// Delete PendingExternalUserProfile
            /// </summary>
            public const string Delete = "Delete PendingExternalUserProfile";
            /// <summary>
            /// Hard Delete PendingExternalUserProfile
            /// </summary>
            public const string HardDeletePendingExternalUserProfile = "Hard Delete PendingExternalUserProfile";
            /// <summary>
            /// Restore PendingExternalUserProfile
            /// </summary>
            public const string Restore = "Restore PendingExternalUserProfile";
            /// <summary>
            /// Update PendingExternalUserProfile
            /// </summary>
            public const string Update = "Update PendingExternalUserProfile";
        }

        /// <summary>
        /// PermissionGrantPolicy
        /// </summary>
        public static class PermissionGrantPolicy
        {
            /// <summary>
            /// Add permission grant policy
            /// </summary>
            public const string Add = "Add permission grant policy";
            /// <summary>
            /// Delete permission grant policy
            /// </summary>
            public const string Delete = "Delete permission grant policy";
            /// <summary>
            /// Update permission grant policy
            /// </summary>
            public const string Update = "Update permission grant policy";
        }

        /// <summary>
        /// Policy
        /// </summary>
        public static class Policy
        {
            /// <summary>
            /// Add owner to policy
            /// </summary>
            public const string AddOwnerToPolicy = "Add owner to policy";
            /// <summary>
            /// Add policy
            /// </summary>
            public const string Add = "Add policy";
            /// <summary>
            /// Delete policy
            /// </summary>
            public const string Delete = "Delete policy";
            /// <summary>
            /// Remove owner from policy
            /// </summary>
            public const string RemoveOwnerFromPolicy = "Remove owner from policy";
            /// <summary>
            /// Remove policy credentials
            /// </summary>
            public const string RemovePolicyCredentials = "Remove policy credentials";
            /// <summary>
            /// Update policy
            /// </summary>
            public const string Update = "Update policy";
        }

        /// <summary>
        /// PrivateEndpoint
        /// </summary>
        public static class PrivateEndpoint
        {
            /// <summary>
            /// Add PrivateEndpoint
            /// </summary>
            public const string Add = "Add PrivateEndpoint";
            /// <summary>
            /// Delete PrivateEndpoint
            /// </summary>
            public const string Delete = "Delete PrivateEndpoint";
        }

        /// <summary>
        /// PrivateLinkResource
        /// </summary>
        public static class PrivateLinkResource
        {
            /// <summary>
            /// Add PrivateLinkResource
            /// </summary>
            public const string Add = "Add PrivateLinkResource";
            /// <summary>
            /// Delete PrivateLinkResource
            /// </summary>
            public const string Delete = "Delete PrivateLinkResource";
            /// <summary>
            /// Update PrivateLinkResource
            /// </summary>
            public const string Update = "Update PrivateLinkResource";
        }

        /// <summary>
        /// Role
        /// </summary>
        public static class Role
        {
            /// <summary>
            /// Add eligible member to role
            /// </summary>
            public const string AddEligibleMemberToRole = "Add eligible member to role";
            /// <summary>
            /// Add EligibleRoleAssignement to RoleDefinition
            /// </summary>
            public const string AddEligibleRoleAssignementToRoleDefinition = "Add EligibleRoleAssignement to RoleDefinition";
            /// <summary>
            /// Add member to role
            /// </summary>
            public const string AddMemberToRole = "Add member to role";
            /// <summary>
            /// Add member to role scoped over Restricted Management Administrative Unit
            /// </summary>
            public const string AddMemberToRoleScopedOverRestrictedManagementAdministrativeUnit = "Add member to role scoped over Restricted Management Administrative Unit";
            /// <summary>
            /// Add role assignment to role definition
            /// </summary>
            public const string AddRoleAssignmentToRoleDefinition = "Add role assignment to role definition";
            /// <summary>
            /// Add role definition
            /// </summary>
            public const string AddRoleDefinition = "Add role definition";
            /// <summary>
            /// Add role from template
            /// </summary>
            public const string AddRoleFromTemplate = "Add role from template";
            /// <summary>
            /// Add scoped member to role
            /// </summary>
            public const string AddScopedMemberToRole = "Add scoped member to role";
            /// <summary>
            /// Delete role definition
            /// </summary>
            public const string DeleteRoleDefinition = "Delete role definition";
            /// <summary>
            /// Remove eligible member from role
            /// </summary>
            public const string RemoveEligibleMemberFromRole = "Remove eligible member from role";
            /// <summary>
            /// Remove EligibleRoleAssignement from RoleDefinition
            /// </summary>
            public const string RemoveEligibleRoleAssignementFromRoleDefinition = "Remove EligibleRoleAssignement from RoleDefinition";
            /// <summary>
            /// Remove member from role
            /// </summary>
            public const string RemoveMemberFromRole = "Remove member from role";
            /// <summary>
            /// Remove member from role scoped over Restricted Management Administrative Unit
            /// </summary>
            public const string RemoveMemberFromRoleScopedOverRestrictedManagementAdministrativeUnit = "Remove member from role scoped over Restricted Management Administrative Unit";
            /// <summary>
            /// Remove role assignment from role definition
            /// </summary>
            public const string RemoveRoleAssignmentFromRoleDefinition = "Remove role assignment from role definition";
            /// <summary>
            /// Remove scoped member from role
            /// </summary>
            public const string RemoveScopedMemberFromRole = "Remove scoped member from role";
            /// <summary>
            /// Update role
            /// </summary>
            public const string Update = "Update role";
            /// <summary>
            /// Update role definition
            /// </summary>
            public const string UpdateRoleDefinition = "Update role definition";
        }

        /// <summary>
        /// User
        /// </summary>
        public static class User
        {
            /// <summary>
            /// Add a deletion-marked app role assignment grant to user as part of link removal
            /// </summary>
            public const string AddDeletionMarkedAppRoleAssignmentToUser = "Add a deletion-marked app role assignment grant to user as part of link removal";
            /// <summary>
            /// Add app role assignment grant to user
            /// </summary>
            public const string AddAppRoleAssignmentToUser = "Add app role assignment grant to user";
            /// <summary>
            /// Add user
            /// </summary>
            public const string Add = "Add user";
            /// <summary>
            /// Add users strong authentication phone app detail
            /// </summary>
            public const string AddUsersStrongAuthenticationPhoneAppDetail = "Add users strong authentication phone app detail";
            /// <summary>
            /// Change user license
            /// </summary>
            public const string ChangeUserLicense = "Change user license";
            /// <summary>
            /// Change user password
            /// </summary>
            public const string ChangeUserPassword = "Change user password";
            /// <summary>
            /// Convert federated user to managed
            /// </summary>
            public const string ConvertFederatedUserToManaged = "Convert federated user to managed";
            /// <summary>
            /// Create application password for user
            /// </summary>
            public const string CreateApplicationPasswordForUser = "Create application password for user";
            /// <summary>
            /// Delete application password for user
            /// </summary>
            public const string DeleteApplicationPasswordForUser = "Delete application password for user";
            /// <summary>
            /// Delete user
            /// </summary>
            public const string Delete = "Delete user";
            /// <summary>
            /// Disable account
            /// </summary>
            public const string DisableAccount = "Disable account";
            /// <summary>
            /// Disable Strong Authentication
            /// </summary>
            public const string DisableStrongAuthentication = "Disable Strong Authentication";
            /// <summary>
            /// Enable account
            /// </summary>
            public const string EnableAccount = "Enable account";
            /// <summary>
            /// Enable Strong Authentication
            /// </summary>
            public const string EnableStrongAuthentication = "Enable Strong Authentication";
            /// <summary>
            /// Hard Delete user
            /// </summary>
            public const string HardDeleteUser = "Hard Delete user";
            /// <summary>
            /// Remove app role assignment from user
            /// </summary>
            public const string RemoveAppRoleAssignmentFromUser = "Remove app role assignment from user";
            /// <summary>
            /// Remove users strong authentication phone app detail
            /// </summary>
            public const string RemoveUsersStrongAuthenticationPhoneAppDetail = "Remove users strong authentication phone app detail";
            /// <summary>
            /// Reset user password
            /// </summary>
            public const string ResetUserPassword = "Reset user password";
            /// <summary>
            /// Restore user
            /// </summary>
            public const string Restore = "Restore user";
            /// <summary>
            /// Set force change user password
            /// </summary>
            public const string SetForceChangeUserPassword = "Set force change user password";
            /// <summary>
            /// Set user manager
            /// </summary>
            public const string SetUserManager = "Set user manager";
            /// <summary>
            /// Set users oath token metadata enabled
            /// </summary>
            public const string SetUsersOathTokenMetadataEnabled = "Set users oath token metadata enabled";
            /// <summary>
            /// Update external secrets
            /// </summary>
            public const string UpdateExternalSecrets = "Update external secrets";
            /// <summary>
            /// Update StsRefreshTokenValidFrom Timestamp
            /// </summary>
            public const string UpdateStsRefreshTokenValidFromTimestamp = "Update StsRefreshTokenValidFrom Timestamp";
            /// <summary>
            /// Update user
            /// </summary>
            public const string Update = "Update user";
        }
    }
}
