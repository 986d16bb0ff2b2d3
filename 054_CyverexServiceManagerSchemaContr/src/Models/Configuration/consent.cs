using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
    /// <summary>
    /// The service manages consent records itself; clients may neither create nor delete them
    /// through the API.
    /// </summary>
    [DisableDeletion(Value = true)]
    [DisableCreation(Value = true)]
    public class consent : entity
    {
        /// <summary>
        /// The account name the permissions are checked with
        /// </summary>
        [DefaultSet]
        [Computed]
        [AnrSet]
        public string accountName
        {
            get
            {
                // The string passed to GetMember and SetMember is the stored field name and must
                // match the property name, or reads and writes go to different fields.
                return GetMember<string>("accountName");
            }
            set
            {
                SetMember(value, "accountName");
            }
        }
        /// <summary>
        /// Consent status
        /// </summary>
        [DefaultSet]
        [Computed]
        public consentState state
        {
            get
            {
                return GetMember<consentState>("state");
            }
            set
            {
                SetMember(value, "state");
            }
        }
        /// <summary>
        /// Identifier of the credential set connected to the consent instance
        /// </summary>
        [System]
        [Required]
        public string credentialsId
        {
            get
            {
                return GetMember<string>("credentialsId");
            }
            set
            {
                SetMember(value, "credentialsId");
            }
        }
        /// <summary>
        /// Tenant associated with the consent
        /// </summary>
        [System]
        [Required]
        public string tenantId
        {
            get
            {
                return GetMember<string>("tenantId");
            }
            set
            {
                SetMember(value, "tenantId");
            }
        }
        /// <summary>
        /// Url for the consent page
        /// </summary>
        [Computed]
        public string grantUrl
        {
            get
            {
                return GetMember<string>("grantUrl");
            }
            set
            {
                SetMember(value, "grantUrl");
            }
        }
        /// <summary>
        /// Currently missing Azure AD app role assignments
        /// </summary>
        [System]
        public appPermission[] missingPermissions
        {
            // Holds only the subset of requiredPermissions not yet granted, as of
            // lastCheckDateTime.
            get
            {
                return GetMember<appPermission[]>("missingPermissions");
            }
            set
            {
                SetMember(value, "missingPermissions");
            }
        }
        /// <summary>
        /// All the needed Azure AD app role assignments
        /// </summary>
        public appPermission[] requiredPermissions
        {
            get
            {
                return GetMember<appPermission[]>("requiredPermissions");
            }
            set
            {
                SetMember(value, "requiredPermissions");
            }
        }
        /// <summary>
        /// The last time an attempt to check the permissions was made
        /// </summary>
        [Computed]
        [Required]
        [DefaultSet]
        [DisplayName("Last Check Date")]
        public DateTime lastCheckDateTime
        {
            // Updated on every check attempt, including failed ones, so it can be newer than the
            // data in missingPermissions.
            get
            {
                return GetMember<DateTime>("lastCheckDateTime");
            }
            set
            {
                SetMember(value, "lastCheckDateTime");
            }
        }
    }
}
