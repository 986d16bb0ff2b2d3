using System;

namespace Cyverex.ServiceManager.Storage.Contracts
{
    /// <summary>
    /// Describes a deployment global settings per database.
    /// </summary>
    /// <seealso cref="object"/>
    public class GlobalRecord
    {
        /// <summary>
        /// Gets or sets the database version.
        /// </summary>
        /// <value>The database version.</value>
        public int DbVersion { get; set; }

        /// <summary>
        /// Gets or sets the UI version.
        /// </summary>
        /// <value>The UI version.</value>
        public int UIVersion { get; set; }

        /// <summary>
        /// Gets or sets the installation identifier.
        /// </summary>
        /// <value>The installation identifier.</value>
        public Guid InstallationId { get; set; }

        /// <summary>
        /// Gets or sets the installation date time.
        /// </summary>
        /// <value>The installation date time.</value>
        public DateTime? InstallationDateTime { get; set; }

        /// <summary>
        /// Gets or sets the last upgrade date time.
        /// </summary>
        /// <value>The last upgrade date time.</value>
        public DateTime? LastUpgradeDateTime { get; set; }

        /// <summary>
        /// Gets or sets the owner.
        /// </summary>
        /// <value>The owner.</value>
        public string Owner { get; set; }
    }
}
