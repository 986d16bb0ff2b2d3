// Stand-in for the AWSSDK.ResourceGroups package (not served here). The cloud part only creates and caches this
// client per region; it makes no call through it, so the stand-in holds the credentials, region and service URL.
using System;
using Amazon.Runtime;

namespace Amazon.ResourceGroups
{
    public class AmazonResourceGroupsConfig
    {
        public string ServiceURL { get; set; }

        public RegionEndpoint RegionEndpoint { get; set; }
    }

    public class AmazonResourceGroupsClient : IDisposable
    {
        public AmazonResourceGroupsClient(AWSCredentials credentials, RegionEndpoint region)
        {
            Credentials = credentials;
            Config = new AmazonResourceGroupsConfig { RegionEndpoint = region };
        }

        public AWSCredentials Credentials { get; }

        public AmazonResourceGroupsConfig Config { get; }

        public void Dispose()
        {
        }
    }
}
