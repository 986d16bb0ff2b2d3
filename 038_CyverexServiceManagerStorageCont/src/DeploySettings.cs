using System;

namespace Cyverex.ServiceManager.Storage.Contracts
{
    /// <summary>
    /// Represents deployment settings
    /// </summary>
    /// <seealso cref="object"/>
    public sealed class DeploySettings
    {
        /// <summary>
        /// Gets or sets the identifier of the installation.
        /// Assigned by the installer.
        /// </summary>
        /// <value>The identifier of the installation.</value>
        public Guid InstallationId { get; set; }

        /// <summary>
        /// Gets or sets a value which indicates whether the deployment should ignore owner different then the current login.
        /// </summary>
        /// <value><c>true</c> if owner replacement should be ignored; otherwise, <c>false</c>.</value>
        public bool IgnoreDBOwner { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the deployment should replace the database owner.
        /// </summary>
        /// <value><c>true</c> if database owner to be replaced; otherwise, <c>false</c>.</value>
        public bool ReplaceDBOwner { get; set; } = true;
    }
}
