using System;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// A certificate entry held as a registry setting, so it inherits the registry key used for
    /// identity.
    /// </summary>
    public class gpoCertificate : gpoRegistrySetting
    {
        /// <summary>
        /// Replaces the registry setting tag set by the base constructor, which runs first.
        /// </summary>
        public gpoCertificate()
        {
            this.SetObjectType("microsoft.ad.gpoCertificate");
        }
        /// <summary>
        /// Gets or sets issuedTo.
        /// </summary>
        public string issuedTo
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
        /// <summary>
        /// Gets or sets issuedBy.
        /// </summary>
        public string issuedBy
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
        /// <summary>
        /// Gets or sets expirationDate.
        /// </summary>
        public DateTime expirationDate
        {
            // Non-nullable, so an unset expiry reads back as DateTime default instead of null.
            get => this.GetMember<DateTime>();
            set => this.SetMember(value);
        }
        /// <summary>
        /// Gets or sets friendlyNames.
        /// </summary>
        public string friendlyNames
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
        /// <summary>
        /// Gets or sets certificatePurpose.
        /// </summary>
        public string[] certificatePurpose
        {
            // Holds several purposes as an array, while friendlyNames above is a single string.
            get => this.GetMember<string[]>();
            set => this.SetMember(value);
        }
        /// <summary>
        /// Gets or sets thumbprint.
        /// </summary>
        public string thumbprint
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}
