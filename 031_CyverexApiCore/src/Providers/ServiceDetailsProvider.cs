/*
 * Assembles a serviceDetails snapshot of the connected service. Version, service information and
 * replication settings are read first, and the replication role becomes a display string plus a
 * publisher flag. Components, extensions, licenses, replication partners, install history and both
 * counter collections are each wrapped in a factory passed to GraphObjectEnumerable.Create, so
 * their remote calls sit inside those lambdas. Service settings come from the injected settings
 * provider. Both counter collections come from the same time-savings query, split by whether a
 * managed-system name is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Converters;
using Cyverex.Api.Core.Enumeration;
using Cyverex.Api.Core.Extensions;
using Cyverex.Api.OData.Admin.Contracts.Misc;
using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.Core.Providers
{
    internal sealed class ServiceDetailsProvider : IServiceDetailsProvider
    {
        #region Fields

        /// <summary>
        /// Supplies the extension catalogue used to build the converter context for extensions.
        /// </summary>
        private readonly ICacheService            cacheService;
        private readonly ICommunicationManager    communicationManager;
        private readonly IServiceSettingsProvider serviceSettingsProvider;
        /// <summary>
        /// Source of the managed-system counters; the same call feeds both counter properties of
        /// the result.
        /// </summary>
        private readonly ITimeSavingsDbProvider   timeSavingsDbProvider;

        #endregion

        #region CTORs

        public ServiceDetailsProvider(ICommunicationManager    communicationManager,
                                      ITimeSavingsDbProvider   timeSavingsDbProvider,
                                      IServiceSettingsProvider serviceSettingsProvider, ICacheService cacheService)
        {
            this.communicationManager = communicationManager;
            this.timeSavingsDbProvider = timeSavingsDbProvider;
            this.serviceSettingsProvider = serviceSettingsProvider;
            this.cacheService = cacheService;
        }

        #endregion

        /// <summary>
        /// serviceInfo and versionInfo may be null. The result then carries null Name, Version and
        /// CpuModel and 0 for CpuCores and RamInstalled, instead of failing.
        /// </summary>
        public serviceDetails GetConnectedServiceDetails(AuthenticationInfo               authInfo,
                                                         IAdditionalRequestQueryOptions requestOptions)
        {
            // These three calls run before any collection is built. The replication role has to be
            // settled first because the partners factory reads isPublisher.
            var versionInfo = communicationManager.GetServiceVersion(authInfo);
            var serviceInfo = communicationManager.GetServiceInfo(authInfo);
            var replicationInfo = communicationManager.GetReplicationSettings(authInfo);
            // These defaults hold when replicationInfo is null or its role is none of the three
            // handled below: ServerRole stays empty and isPublisher stays false.
            var replicationRole = string.Empty;
            bool isPublisher = false;
            if (replicationInfo != null)
            {
                if (replicationInfo.ReplicationRole == PolicyManager.Common.ReplicationRoleEnum.Standalone)
                    replicationRole = "Standalone";
                else if (replicationInfo.ReplicationRole == PolicyManager.Common.ReplicationRoleEnum.Publisher)
                {
                    replicationRole = "Publisher";
                    // Captured by the partners factory below. Nothing changes it after this point,
                    // so that lambda sees the value chosen here.
                    isPublisher = true;
                }
                else if (replicationInfo.ReplicationRole == PolicyManager.Common.ReplicationRoleEnum.Subscriber)
                    replicationRole = "Subscriber";
            }

            // Installed Cyverex components
            var cyverexComponents =
                GraphObjectEnumerable<serviceComponent>.Create(
                                                               () => AdminToODataConvertUtils.ConvertServiceComponents(communicationManager.GetModulesInfo(authInfo)));

            var extensionsToConvert = GraphObjectEnumerable<@extension>.Create(() =>
                                                      {
                                                          var extensions = communicationManager.GetModules(authInfo);

                                                          // If GetModules returns null, an empty id list is
                                                          // still passed, so the status request is always
                                                          // made.
                                                          var extensionsStatus = communicationManager.GetExtStatuses(authInfo, extensions?.Select(d => d.Id).ToList() ?? new List<string>());

                                                          // Combines every extension known to the cache
                                                          // service with this request's options;
                                                          // ConvertExtensions below uses it.
                                                          var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);

                                                          var extSettings = new Dictionary<string, List<PolicyManager.Common.ExtSetVal>>();

                                                          // Settings are requested once per status entry and
                                                          // stored under that entry's Key. The resulting
                                                          // dictionary goes to ConvertExtensions together with
                                                          // the modules and statuses.
                                                          foreach (var sExt in extensionsStatus)
                                                          {
                                                              extSettings[sExt.Key] = communicationManager.GetExtSetting(authInfo, sExt.Key);
                                                          }

                                                          return AdminToODataConvertUtils.ConvertExtensions(extensions, extensionsStatus, extSettings, converterContext);
                                                      } );

            // License subscriptions are converted from the licenses info in one call, with no
            // filtering.
            var licenseSubscriptions =
                GraphObjectEnumerable<licenseSubscription>.Create(() => AdminToODataConvertUtils.ConvertLicenseExtensionInfos(
                                                                          communicationManager.GetLicensesInfo(authInfo)));

            var systemCounters =
                GraphObjectEnumerable<managedSystemCounter>.Create(() => timeSavingsDbProvider.GetSystemCounters(authInfo).Where(_ => string.IsNullOrWhiteSpace(_.ManagedSystemName)));

            // Get replication partners, use publisher only
            var partners = GraphObjectEnumerable<replicationPartner>.Create(() =>
                                                      {
                                                          // Only a publisher asks for subscribers. A
                                                          // standalone server, a subscriber, an unknown role
                                                          // or missing replication info all yield an empty
                                                          // list, and so does a null or empty subscriber list.
                                                          if (isPublisher)
                                                          {
                                                              var partners = new List<replicationPartner>();
                                                              var partnersInfo = communicationManager.GetSubscribersInfo(authInfo);
                                                              if (partnersInfo != null && partnersInfo.Count > 0)
                                                              {
                                                                  foreach (var pi in partnersInfo)
                                                                  {
                                                                      // Each subscriber record maps one-to-one onto a
                                                                      // replicationPartner, with DisplaName supplying
                                                                      // SubscriberName.
                                                                      partners.Add(new replicationPartner
                                                                                   {
                                                                                       SubscriberId = pi.Id,
                                                                                       SubscriberIp = pi.Ip,
                                                                                       SubscriberName = pi.DisplaName,
                                                                                       SyncAt = pi.SyncAtDate
                                                                                   });
                                                                  }
                                                              }
                                                              return partners;
                                                          }
                                                          return new List<replicationPartner>();
                                                      } );

            // Get installation history
            var history = GraphObjectEnumerable<installHistory>.Create(() =>
                                                     {
                                                         // Install history is converted straight from the
                                                         // communication manager's records, with no
                                                         // filtering.
                                                         return AdminToODataConvertUtils.ConvertInstallHistories(communicationManager
                                                            .GetInstallHistory(authInfo));
                                                     } );
            var counters =
                GraphObjectEnumerable<managedSystemCounter>.Create(() => timeSavingsDbProvider.GetSystemCounters(authInfo).Where(_ => !string.IsNullOrWhiteSpace(_.ManagedSystemName)));

            // ServiceSettings is fetched here through the settings provider and is not wrapped in
            // a factory like the collections above.
            return new serviceDetails
                   {
                    Name = serviceInfo?.Name,
                    Version = versionInfo?.Version,
                    CpuCores = serviceInfo?.CpuCores ?? 0,
                    CpuModel = serviceInfo?.CpuModel,
                    RamInstalled = serviceInfo?.RamInstalled ?? 0,
                    ServerRole = replicationRole,
                    InstalledComponents = cyverexComponents,
                    Extensions = extensionsToConvert,
                    LicenseSubscriptions = licenseSubscriptions,
                    ReplicationPartners = partners,
                    InstallHistory = history,
                    ManagedSystemsCounters = counters,
                       ServiceSettings = serviceSettingsProvider.Get(authInfo, requestOptions),
                    ManagedSystemsTotals = systemCounters,
                   };
        }

        public serviceDetails Add(AuthenticationInfo authInfo, serviceDetails rule)
        {
            throw new NotImplementedException();
        }

        public bool Delete(AuthenticationInfo authInfo, string id)
        {
            throw new NotImplementedException();
        }

        public IQueryable<serviceDetails> Get(AuthenticationInfo               authInfo,
                                              IAdditionalRequestQueryOptions requestOptions)
        {
            throw new NotImplementedException();
        }

        public serviceDetails GetById(AuthenticationInfo               authInfo,
                                      string                           id,
                                      IAdditionalRequestQueryOptions requestOptions)
        {
            throw new NotImplementedException();
        }

        public IQueryable<serviceDetails> GetByName(AuthenticationInfo authInfo,
                                                    string             name,
                                                    IAdditionalRequestQueryOptions requestOptions)
        {
            throw new NotImplementedException();
        }

    }
}
