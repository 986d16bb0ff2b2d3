/*
 * Maps a graph object type name to one of two clouds and returns the matching cloud-specific
 * service from the dependency injection container. Each Get method first passes the type name to
 * GetCloud, which throws NotSupportedException for any name outside the four keys in the lookup
 * table, and then picks the Azure or AWS implementation. The agent management lookup works
 * differently: it takes a site id, loads that recovery site through the request service with its
 * subscription expanded, and takes the type name from the loaded object. The class keeps no
 * per-call state, and the lookup table is filled at construction.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Cloud;
using Cyverex.ServiceManager.Cloud.Azure;
using Cyverex.ServiceManager.Cloud.AWS;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using log4net;

namespace Cyverex.ServiceManager.Cloud
{
    /// <summary>
    /// AddCloudServices registers this class as a singleton, so one instance serves every caller.
    /// The services it resolves are also registered as singletons, so repeated calls for the same
    /// cloud return the same registered instance.
    /// </summary>
    internal class CloudServiceLocator: ICloudServiceLocator
    {
        private readonly ILog _logger;
        private readonly IServiceProvider _serviceProvider;
        private readonly IRequestService _requestService;

        /// <summary>
        /// Every Get method needs a branch for each member of this enum. A member without a branch
        /// falls through to that method's final NotSupportedException.
        /// </summary>
        private enum CloudType
        {
            Azure,
            AWS
        }

        /// <summary>
        /// Keys are matched ignoring case, so "Cyverex.Graph.AzureSubscription" resolves like the
        /// lowercase form. Both the recovery site and its subscription type map to the same cloud.
        /// </summary>
        private Dictionary<string, CloudType> _cloudObjectTypes = new Dictionary<string, CloudType>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "cyverex.graph.azureRecoverySite", CloudType.Azure },
            { "cyverex.graph.azureSubscription", CloudType.Azure },
            { "cyverex.graph.awsRecoverySite", CloudType.AWS },
            { "cyverex.graph.awsSubscription", CloudType.AWS }
        };

        public CloudServiceLocator(IServiceProvider serviceProvider, IRequestService requestService, ILog logger)
        {
            _logger = logger;
            _requestService = requestService;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// An unknown name throws NotSupportedException with no message. A null name makes the
        /// dictionary lookup throw ArgumentNullException before that.
        /// </summary>
        private CloudType GetCloud(string typeName)
        {
            if (!_cloudObjectTypes.TryGetValue(typeName, out CloudType cloudType))
                throw new NotSupportedException();

            return cloudType;
        }

        public ICloudStorageService GetCloudStorageService(string typeName)
        {
            var cloudType = GetCloud(typeName);
            
            // GetRequiredService throws InvalidOperationException if the interface is not
            // registered; it does not return null.
            if (cloudType == CloudType.Azure)
                return _serviceProvider.GetRequiredService<IAzureStorageService>();

            if (cloudType == CloudType.AWS)
                return _serviceProvider.GetRequiredService<IAwsStorageService>();

            // This line runs only if CloudType gains a member that this method has no branch for.
            throw new NotSupportedException();
        }

        public ICloudResourceService GetCloudResourceService(string typeName)
        {
            var cloudType = GetCloud(typeName);
            
            if (cloudType == CloudType.Azure)
                return _serviceProvider.GetRequiredService<IAzureResourceService>();

            if (cloudType == CloudType.AWS)
                return _serviceProvider.GetRequiredService<IAwsResourceService>();

            throw new NotSupportedException();
        }

        public ICloudSettingsLoader GetCloudSettingsLoader(string typeName)
        {
            var cloudType = GetCloud(typeName);

            if (cloudType == CloudType.Azure)
                return _serviceProvider.GetRequiredService<IAzureSettingsLoader>();

            if (cloudType == CloudType.AWS)
                return _serviceProvider.GetRequiredService<IAwsSettingsLoader>();

            throw new NotSupportedException();
        }

        public ICloudResourceNameGenerator GetCloudResourceNameGenerator(string typeName)
        {
            var cloudType = GetCloud(typeName);

            if (cloudType == CloudType.Azure)
                return _serviceProvider.GetRequiredService<IAzureResourceNameGenerator>();

            if (cloudType == CloudType.AWS)
                return _serviceProvider.GetRequiredService<IAwsResourceNameGenerator>();

            throw new NotSupportedException();
        }

        public ICloudSiteDeploymentService GetCloudDeploymentService(string typeName)
        {
            var cloudType = GetCloud(typeName);
            
            if (cloudType == CloudType.Azure)
                return _serviceProvider.GetRequiredService<IAzureDeploymentService>();

            if (cloudType == CloudType.AWS)
                return _serviceProvider.GetRequiredService<IAwsDeploymentService>();

            throw new NotSupportedException();
        }

        public async Task<ICloudAgentManagementService> GetCloudAgentManagementServiceAsync(string siteId)
        {
            // The request expands the subscription so that its objectType can be read without a
            // second request.
            var site = await _requestService.GetAsync<cloudRecoverySite>(GraphPath.Build(GraphPath.RecoverySites, siteId), options: new[] { new ExpandOption("subscription") }).ConfigureAwait(false);
            // Example: if the subscription's objectType is "cyverex.graph.awsSubscription", the
            // result is AWS whatever the site's own type is. With no subscription, the site's own
            // objectType, such as "cyverex.graph.azureRecoverySite", decides.
            var objectType = site.subscription?.objectType ?? site.objectType;
            var cloudType = GetCloud(objectType);

            if (cloudType == CloudType.Azure)
                return _serviceProvider.GetRequiredService<IAzureAgentManagementService>();

            if (cloudType == CloudType.AWS)
                return _serviceProvider.GetRequiredService<IAwsAgentManagementService>();

            throw new NotSupportedException();
        }
    }
}
