using System.Diagnostics.CodeAnalysis;

namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// Describes a storage looking and security principal.
    /// </summary>
    /// <seealso cref="object"/>
    public class StorageSecurityPrincipal
    {
        /// <summary>
        /// Gets or sets the name of the login.
        /// </summary>
        /// <value>The name of the login.</value>
        public string LoginName { get; set; }

        /// <summary>
        /// Gets or sets the name of the database user.
        /// </summary>
        /// <value>The name of the database user.</value>
        public string DatabaseUserName { get; set; }
    }
}
