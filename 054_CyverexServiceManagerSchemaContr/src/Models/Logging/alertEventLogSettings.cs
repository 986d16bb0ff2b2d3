using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using EnsureThat;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Logging
{
    /// <summary>
    /// Represents settings for the alert event log.
    /// </summary>
    public class alertEventLogSettings : componentEventLogSettings
    {
        /// <summary>
        /// Inherits every setting and sets no object type of its own.
        /// </summary>
        public alertEventLogSettings()
        {
        }
    }
}
