using System;

namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// Describes DB instance info.
    /// </summary>
    /// <seealso cref="object"/>
    public class InstanceInfo
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is configuration corrupt.
        /// </summary>
        /// <value><c>true</c> if this instance is configuration corrupt; otherwise, <c>false</c>.</value>
        public bool ConfigurationCorrupt { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance exists.
        /// </summary>
        /// <value><c>true</c> if this instance exists; otherwise, <c>false</c>.</value>
        public bool Exists { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is automatic.
        /// </summary>
        /// <value><c>true</c> if this instance is automatic; otherwise, <c>false</c>.</value>
        public bool IsAutomatic { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is running.
        /// </summary>
        /// <value><c>true</c> if this instance is running; otherwise, <c>false</c>.</value>
        public bool IsRunning { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is shared.
        /// </summary>
        /// <value><c>true</c> if this instance is shared; otherwise, <c>false</c>.</value>
        public bool IsShared { get; set; }

        /// <summary>
        /// Gets or sets the last start time UTC.
        /// </summary>
        /// <value>The last start time UTC.</value>
        public DateTime LastStartTimeUtc { get; set; }

        /// <summary>
        /// Gets or sets the version of the local database.
        /// </summary>
        /// <value>The version.</value>
        public Version LocalDbVersion { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the pipe.
        /// </summary>
        /// <value>The name of the pipe.</value>
        public string NamedPipe { get; set; }

        /// <summary>
        /// Gets or sets the owner sid.
        /// </summary>
        /// <value>The owner sid.</value>
        public string OwnerSid { get; set; }

        /// <summary>
        /// Gets or sets the name of the shared.
        /// </summary>
        /// <value>The name of the shared.</value>
        public string SharedName { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // LocalDbVersion may be null and then prints as empty.
            return $"Name: {Name} Exists: {Exists} Running: {IsRunning} Auto: {IsAutomatic} Version: {LocalDbVersion} Owner:{OwnerSid} Last start: {LastStartTimeUtc} Pipe: {NamedPipe} Shared name: {SharedName}";
        }
    }
}
