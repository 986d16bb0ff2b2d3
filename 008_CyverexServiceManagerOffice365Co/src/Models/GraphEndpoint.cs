using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// One service endpoint of the "GraphSettings:Endpoints" configuration: where its API answers, which client id
    /// and resource its tokens are for, and the query options added to every request sent to it.
    /// </summary>
    public class GraphEndpoint
    {
        public string ApiUrl { get; set; }

        public string ClientId { get; set; }

        public string Resource { get; set; }

        public serviceType ServiceType { get; set; }

        public string[] DefaultScope { get; set; }

        public Dictionary<string, string> QueryOptions { get; set; }
    }
}
