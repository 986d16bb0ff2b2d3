namespace Cyverex.ServiceManager.Audit.Contracts
{
    /// <summary>
    /// Contains all the member definitions of EntitlementManagement activities.
    /// </summary>
    public static class EntitlementManagementActivity
    {
        /// <summary>
        /// Entitlement
        /// </summary>
        public static class Entitlement
        {
            /// <summary>
            /// Add Entitlement Management role assignment
            /// </summary>
            public const string AddEntitlementManagementRoleAssignment = "Add Entitlement Management role assignment";
            /// <summary>
            /// Administrator directly assigns user to access package
            /// </summary>
            public const string AdministratorDirectlyAssignsUserToAccessPackage = "Administrator directly assigns user to access package";
            /// <summary>
            /// Administrator directly removes user access package assignment
            /// </summary>
            public const string AdministratorDirectlyRemovesUserAccessPackageAssignment = "Administrator directly removes user access package assignment";
            /// <summary>
            /// Approval stage completed for access package assignment request
            /// </summary>
            public const string ApprovalStageCompletedForAccessPackageAssignmentRequest = "Approval stage completed for access package assignment request";
            /// <summary>
            /// Approve access package assignment request
            /// </summary>
            public const string ApproveAccessPackageAssignmentRequest = "Approve access package assignment request";
            /// <summary>
            /// Assign user as external sponsor
            /// </summary>
            public const string AssignUserAsExternalSponsor = "Assign user as external sponsor";
            /// <summary>
            /// Assign user as internal sponsor
            /// </summary>
            public const string AssignUserAsInternalSponsor = "Assign user as internal sponsor";
            /// <summary>
            /// Auto approve access package assignment request
            /// </summary>
            public const string AutoApproveAccessPackageAssignmentRequest = "Auto approve access package assignment request";
            /// <summary>
            /// Cancel access package assignment request
            /// </summary>
            public const string CancelAccessPackageAssignmentRequest = "Cancel access package assignment request";
            /// <summary>
            /// Create access package
            /// </summary>
            public const string CreateAccessPackage = "Create access package";
            /// <summary>
            /// Create access package assignment policy
            /// </summary>
            public const string CreateAccessPackageAssignmentPolicy = "Create access package assignment policy";
            /// <summary>
            /// Create access package assignment user update request
            /// </summary>
            public const string CreateAccessPackageAssignmentUserUpdateRequest = "Create access package assignment user update request";
            /// <summary>
            /// Create access package catalog
            /// </summary>
            public const string CreateAccessPackageCatalog = "Create access package catalog";
            /// <summary>
            /// Create connected organization
            /// </summary>
            public const string CreateConnectedOrganization = "Create connected organization";
            /// <summary>
            /// Create custom extension 
            /// </summary>
            public const string CreateCustomExtension = "Create custom extension ";
            /// <summary>
            /// Create incompatible access package
            /// </summary>
            public const string CreateIncompatibleAccessPackage = "Create incompatible access package";
            /// <summary>
            /// Create incompatible group
            /// </summary>
            public const string CreateIncompatibleGroup = "Create incompatible group";
            /// <summary>
            /// Create resource environment
            /// </summary>
            public const string CreateResourceEnvironment = "Create resource environment";
            /// <summary>
            /// Create resource remove request
            /// </summary>
            public const string CreateResourceRemoveRequest = "Create resource remove request";
            /// <summary>
            /// Create resource request
            /// </summary>
            public const string CreateResourceRequest = "Create resource request";
            /// <summary>
            /// Delete access package
            /// </summary>
            public const string DeleteAccessPackage = "Delete access package";
            /// <summary>
            /// Delete access package assignment for a deleted user
            /// </summary>
            public const string DeleteAccessPackageAssignmentForDeletedUser = "Delete access package assignment for a deleted user";
            /// <summary>
            /// Delete access package assignment policy
            /// </summary>
            public const string DeleteAccessPackageAssignmentPolicy = "Delete access package assignment policy";
            /// <summary>
            /// Delete access package assignment request
            /// </summary>
            public const string DeleteAccessPackageAssignmentRequest = "Delete access package assignment request";
            /// <summary>
            /// Delete access package assignment request for a deleted user
            /// </summary>
            public const string DeleteAccessPackageAssignmentRequestForDeletedUser = "Delete access package assignment request for a deleted user";
            /// <summary>
            /// Delete access package catalog
            /// </summary>
            public const string DeleteAccessPackageCatalog = "Delete access package catalog";
            /// <summary>
            /// Delete connected organization
            /// </summary>
            public const string DeleteConnectedOrganization = "Delete connected organization";
            /// <summary>
            /// Delete custom extension
            /// </summary>
            public const string DeleteCustomExtension = "Delete custom extension";
            /// <summary>
            /// Delete incompatible access package
            /// </summary>
            public const string DeleteIncompatibleAccessPackage = "Delete incompatible access package";
            /// <summary>
            /// Delete incompatible group
            /// </summary>
            public const string DeleteIncompatibleGroup = "Delete incompatible group";
            /// <summary>
            /// Deny access package assignment request
            /// </summary>
            public const string DenyAccessPackageAssignmentRequest = "Deny access package assignment request";
            /// <summary>
            /// Entitlement Management creates access package assignment request for user
            /// </summary>
            public const string EntitlementManagementCreatesAccessPackageAssignmentRequest = "Entitlement Management creates access package assignment request for user";
            /// <summary>
            /// Entitlement Management removes access package assignment request for user
            /// </summary>
            public const string EntitlementManagementRemovesAccessPackageAssignmentRequest = "Entitlement Management removes access package assignment request for user";
            /// <summary>
            /// Execute custom extension
            /// </summary>
            public const string ExecuteCustomExtension = "Execute custom extension";
            /// <summary>
            /// Extend access package assignment
            /// </summary>
            public const string ExtendAccessPackageAssignment = "Extend access package assignment";
            /// <summary>
            /// Failed access package assignment request
            /// </summary>
            public const string FailedAccessPackageAssignmentRequest = "Failed access package assignment request";
            /// <summary>
            /// Fulfill access package assignment request
            /// </summary>
            public const string FulfillAccessPackageAssignmentRequest = "Fulfill access package assignment request";
            /// <summary>
            /// Fulfill access package resource assignment
            /// </summary>
            public const string FulfillAccessPackageResourceAssignment = "Fulfill access package resource assignment";
            /// <summary>
            /// Partially fulfill access package assignment request
            /// </summary>
            public const string PartiallyFulfillAccessPackageAssignmentRequest = "Partially fulfill access package assignment request";
            /// <summary>
            /// Ready to fulfill access package assignment request
            /// </summary>
            public const string ReadyToFulfillAccessPackageAssignmentRequest = "Ready to fulfill access package assignment request";
            /// <summary>
            /// Remove access package resource assignment
            /// </summary>
            public const string RemoveAccessPackageResourceAssignment = "Remove access package resource assignment";
            /// <summary>
            /// Remove Entitlement Management role assignment
            /// </summary>
            public const string RemoveEntitlementManagementRoleAssignment = "Remove Entitlement Management role assignment";
            /// <summary>
            /// Remove user as external sponsor
            /// </summary>
            public const string RemoveUserAsExternalSponsor = "Remove user as external sponsor";
            /// <summary>
            /// Remove user as internal sponsor
            /// </summary>
            public const string RemoveUserAsInternalSponsor = "Remove user as internal sponsor";
            /// <summary>
            /// Reprocess access package assignment
            /// </summary>
            public const string ReprocessAccessPackageAssignment = "Reprocess access package assignment";
            /// <summary>
            /// Reprocess access package assignment request
            /// </summary>
            public const string ReprocessAccessPackageAssignmentRequest = "Reprocess access package assignment request";
            /// <summary>
            /// Schedule a future access package assignment
            /// </summary>
            public const string ScheduleAFutureAccessPackageAssignment = "Schedule a future access package assignment";
            /// <summary>
            /// Update access package
            /// </summary>
            public const string UpdateAccessPackage = "Update access package";
            /// <summary>
            /// Update access package assignment policy
            /// </summary>
            public const string UpdateAccessPackageAssignmentPolicy = "Update access package assignment policy";
            /// <summary>
            /// Update access package assignment request
            /// </summary>
            public const string UpdateAccessPackageAssignmentRequest = "Update access package assignment request";
            /// <summary>
            /// Update access package catalog
            /// </summary>
            public const string UpdateAccessPackageCatalog = "Update access package catalog";
            /// <summary>
            /// Update access package catalog resource
            /// </summary>
            public const string UpdateAccessPackageCatalogResource = "Update access package catalog resource";
            /// <summary>
            /// Update connected organization
            /// </summary>
            public const string UpdateConnectedOrganization = "Update connected organization";
            /// <summary>
            /// Update custom extension
            /// </summary>
            public const string UpdateCustomExtension = "Update custom extension";
            /// <summary>
            /// Update tenant setting
            /// </summary>
            public const string UpdateTenantSetting = "Update tenant setting";
            /// <summary>
            /// User requests access package assignment
            /// </summary>
            public const string UserRequestsAccessPackageAssignment = "User requests access package assignment";
            /// <summary>
            /// User requests an access package assignment on behalf of service principal
            /// </summary>
            public const string UserRequestsAccessPackageAssignmentOnBehalfOfServicePrincipal = "User requests an access package assignment on behalf of service principal";
            /// <summary>
            /// User requests to extend access package assignment
            /// </summary>
            public const string UserRequestsToExtendAccessPackageAssignment = "User requests to extend access package assignment";
            /// <summary>
            /// User requests to remove access package assignment
            /// </summary>
            public const string UserRequestsToRemoveAccessPackageAssignment = "User requests to remove access package assignment";
        }
    }
}
