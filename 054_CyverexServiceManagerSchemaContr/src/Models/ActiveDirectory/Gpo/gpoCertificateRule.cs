using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoCertificateRule resource type represents the policy settings used for certificate rules in a software restriction policies.
    /// </summary>
    public class gpoCertificateRule : gpoSrpRule
    {
        /// <summary>
        /// Tags instances as a certificate rule.
        /// </summary>
        public gpoCertificateRule()
        {
            this.SetObjectType("microsoft.ad.gpoCertificateRule");
        }

        /// <summary>
        /// Gets or sets subjectName.
        /// </summary>
        public string subjectName
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets description.
        /// </summary>
        public string description
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets certificate.
        /// </summary>
        public byte[] certificate
        {
            // Raw certificate bytes, stored and returned by reference.
            get => this.GetMember<byte[]>();
            set => this.SetMember(value);
        }
    }
}
