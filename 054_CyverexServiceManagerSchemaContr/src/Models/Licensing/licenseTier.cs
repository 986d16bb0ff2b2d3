using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Licensing
{
    /// <summary>
    /// In order to support partner scenarios we have added support to map only a license tier to feature level and not the complete license container. Current schema has the mapping from Service Manager license to application features which we need to preserve to reduce the cost of updating the license generation mechanism.
    /// </summary>
    public class licenseTier : GraphObject
    {
        /// <summary>
        /// Feature this tier applies to, paired with a numeric level.
        /// </summary>
        public string feature
        {
            get => this.GetMember<string>(nameof(feature));
            set => this.SetMember(value, nameof(feature));
        }
        /// <summary>
        /// An unset level reads back as zero.
        /// </summary>
        public int level
        {
            get => this.GetMember<int>(nameof(level));
            set => this.SetMember(value, nameof(level));
        }
    }
}
