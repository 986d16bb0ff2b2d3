using System.Collections.Generic;
using System.Security.Claims;

namespace Cyverex.ServiceManager.Authentication.Contracts.Models
{
    /// <summary>
    /// Authentication subject identity
    /// </summary>
    public class Identity
    {
        /// <summary>
        /// The unique username identifier in the selected authentication source
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// Display full name if any
        /// </summary>
        public string AlternateName { get; set; }
        /// <summary>
        /// Optional ID in the external identity source 
        /// </summary>
        public string ExternalId { get; set; }
        /// <summary>
        /// Only reaches this class's own IsAuthorized check through SubjectId and Disabled, not
        /// through this value.
        /// </summary>
        public string SystemId { get; set; }

        /// <summary>
        /// Whether this identity is a system account and must not be verified
        /// </summary>
        public bool BypassCheck { get; set; } = false;
        /// <summary>
        /// Set to disable usage
        /// </summary>
        public bool Disabled { get; set; } = false;
        /// <summary>
        /// The unique subject Id from login providers
        /// </summary>
        public string SubjectId { get; set; }
        /// <summary>
        /// Source of the identity
        /// </summary>
        public IdentitySource IdentitySource { get; set; }
        /// <summary>
        /// Additional claims for this username
        /// </summary>
        public List<System.Security.Claims.Claim> Claims { get; } = new List<Claim>();
        /// <summary>
        /// Whether this identity has been authenticated
        /// </summary>
        public bool IsAuthorized { get => !string.IsNullOrEmpty(SubjectId) && !Disabled; }
        /// <summary>
        /// Optional token to use to authenticate externally, wether for client-side scripts
        /// </summary>
        public string ExternalToken { get; set; }
        /// <summary>
        /// Expiration set on the external API token
        /// </summary>
        public string ExternalTokenExpiration { get; set; }
    }
}
