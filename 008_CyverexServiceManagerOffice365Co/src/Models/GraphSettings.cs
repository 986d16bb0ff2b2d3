using System;
using System.Collections.Generic;
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// The "GraphSettings" configuration section: the service endpoints by name ("MsGraph", "EXO", "AzureRM" or an
    /// application id), the retry rules for failed calls and the client timeout. A zero value leaves the built-in
    /// default in place.
    /// </summary>
    public class GraphSettings
    {
        public Dictionary<string, GraphEndpoint> Endpoints { get; set; }

        public int ErrorRetryCount { get; set; }

        public int ErrorRetryTimeoutBase { get; set; }

        public ErrorRetryParameters[] RetryErrors { get; set; }

        public ErrorRetryParameters[] NoRetryErrors { get; set; }

        public TimeSpan ClientTimeout { get; set; }
    }
}
