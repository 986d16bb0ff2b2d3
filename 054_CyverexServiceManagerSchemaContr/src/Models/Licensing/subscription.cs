using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using System;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Workflow;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Licensing
{
    /// <summary>
    /// Represents an encrypted license object that contains licensing details.
    /// </summary>
    [DisableCreation(Value = true)]
    [DisabledUpdate(Value = true)]
    [DisableDeletion(Value = true)]
    public class subscription : directoryObject
    {
        /// <summary>
        /// Creation, update and deletion are disabled, and most members are computed, so they come
        /// from the license data rather than from clients.
        /// </summary>
        [Required]
        [DefaultSet]
        [Computed]
        public subscriptionType type
        {
            get => this.GetMember<subscriptionType>(nameof(type));
            set => this.SetMember(value, nameof(type));
        }
        /// <summary>
        /// Gets or sets the product identifier of the product that these licensing details are applied to.
        /// </summary>
        [DefaultSet]
        [Computed]
        public string productId
        {
            get => this.GetMember<string>(nameof(productId));
            set => this.SetMember(value, nameof(productId));
        }
        /// <summary>
        /// Gets or sets the expiration date and time for these licensing details.
        /// </summary>
        [DefaultSet]
        [Computed]
        public DateTime? expirationDateTime
        {
            // Nullable; no expiration date is given when this is null.
            get => this.GetMember<DateTime?>(nameof(expirationDateTime));
            set => this.SetMember(value, nameof(expirationDateTime));
        }
        /// <summary>
        /// Gets or sets the date and time at which these licensing details were issued.
        /// </summary>
        [DefaultSet]
        [Computed]
        public DateTime? issuedDateTime
        {
            get => this.GetMember<DateTime?>(nameof(issuedDateTime));
            set => this.SetMember(value, nameof(issuedDateTime));
        }
        /// <summary>
        /// Gets or sets the entity to which these licensing details were issued.
        /// </summary>
        [DefaultSet]
        [Computed]
        public string issuedTo
        {
            get => this.GetMember<string>(nameof(issuedTo));
            set => this.SetMember(value, nameof(issuedTo));
        }
        /// <summary>
        /// Indicates the status of the license information.
        /// </summary>
        [DefaultSet]
        [Computed]
        public subscriptionStatus status
        {
            get => this.GetMember<subscriptionStatus>(nameof(status));
            set => this.SetMember(value, nameof(status));
        }
        /// <summary>
        /// Gets or sets a more detailed description of the license status.
        /// </summary>
        [DefaultSet]
        [Computed]
        public string statusDetails
        {
            get => this.GetMember<string>(nameof(statusDetails));
            set => this.SetMember(value, nameof(statusDetails));
        }
        /// <summary>
        /// Gets or sets a message describing the license's status.
        /// </summary>
        [DefaultSet]
        [Computed]
        public string message
        {
            get => this.GetMember<string>(nameof(message));
            set => this.SetMember(value, nameof(message));
        }
        /// <summary>
        /// Gets or sets subscription specific license limits.
        /// </summary>
        [DefaultSet]
        [Computed]
        public licenseLimit[] licenseLimits
        {
            // Limits specific to this subscription, named for example by KnownLimitValues.
            get => this.GetMember<licenseLimit[]>(nameof(licenseLimits));
            set => this.SetMember(value, nameof(licenseLimits));
        }
        /// <summary>
        /// Gets or sets subscription specific parameters.
        /// </summary>
        [DefaultSet]
        [Computed]
        public licenseParameter[] licenseParameters
        {
            get => this.GetMember<licenseParameter[]>(nameof(licenseParameters));
            set => this.SetMember(value, nameof(licenseParameters));
        }
        /// <summary>
        /// Gets or sets the encrypted license details.
        /// </summary>
        [System]
        [Confidential]
        [Encrypted]
        public string licenseData
        {
            // Marked confidential and encrypted; the other computed members hold the license
            // details.
            get => this.GetMember<string>(nameof(licenseData));
            set => this.SetMember(value, nameof(licenseData));
        }
        [System]
        [Computed]
        [HideColumn]
        public string key
        {
            // Hidden system value computed by the service.
            get => this.GetMember<string>(nameof(key));
            set => this.SetMember(value, nameof(key));
        }
        [System]
        [HideColumn]
        public DateTime? lastReportDateTime
        {
            // Hidden system time of the last report; null when none has been made.
            get => this.GetMember<DateTime?>(nameof(lastReportDateTime));
            set => this.SetMember(value, nameof(lastReportDateTime));
        }
    }
}
