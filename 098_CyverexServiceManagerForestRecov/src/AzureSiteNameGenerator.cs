/*
 * Builds names for Azure recovery sites, resource groups and VMs. A site name comes from a
 * localized template, the target name and a UTC time tag, and the request service then makes it
 * unique among recovery sites. CreateUniqueSiteAsync submits the site and, on a conflict,
 * regenerates the name with milliseconds and tries again. Resource group names are a prefix plus a
 * minute-precision UTC stamp, checked against an in-memory set under a lock. VM names are capped
 * at 15 characters and get a numeric tail when taken.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using log4net;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery
{
    internal class AzureSiteNameGenerator : IAzureSiteNameGenerator
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;

        /// <summary>
        /// Recently issued group names, compared case-insensitively; the set is emptied once more
        /// than three minutes pass between calls.
        /// </summary>
        private readonly HashSet<string> generatedGroupNames;
        /// <summary>
        /// MaxValue means the expiry test in GenerateResourceGroupName cannot fire before a first
        /// name has been stored.
        /// </summary>
        private DateTime lastGroupNameGeneration = DateTime.MaxValue;

        public AzureSiteNameGenerator(
            IRequestService requestService,
            ILog logger)
        {
            this.requestService = requestService;
            this.logger = logger;

            this.generatedGroupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public Task<string> GenerateSiteNameAsync(string targetName)
        {
            return this.GenerateSiteNameAsync(targetName, false);
        }

        public async Task<ServiceManager.Schema.Contracts.Models.Configuration.azureRecoverySite> CreateUniqueSiteAsync(ServiceManager.Schema.Contracts.Models.Configuration.azureRecoverySite site, string targetName)
        {
            // A name set by the caller is kept and tried as is on the first attempt.
            if (string.IsNullOrEmpty(site.name))
            {
                site.name = await GenerateSiteNameAsync(targetName, false);
            }

            int idxAttempt = 1;
            while (true)
            {
                try
                {
                    var result = await this.requestService.CreateAsync<ServiceManager.Schema.Contracts.Models.Configuration.azureRecoverySite>(GraphPath.RecoverySites, site, ExecutionFlow.PreferQueue);
                    return result;
                }
                catch (ConflictException)
                {
                    // Attempts 1 to 30 retry, so at most 31 create calls are made before the
                    // conflict propagates to the caller.
                    if (idxAttempt > 30)
                        throw;
                    // A random pause of 10 to 299 ms spreads out competing callers before the next
                    // try.
                    await Task.Delay(new Random().Next(10, 300));

                    // The retry name asks for milliseconds in its time tag, so it differs from the
                    // name that clashed.
                    site.name = await this.GenerateSiteNameAsync(targetName, true);
                }
                idxAttempt++;
            }
        }

        public string GenerateResourceGroupName(string prefix)
        {
            // The lock keeps the expiry check, lookup, add and timestamp update together for
            // threads sharing this instance.
            lock (generatedGroupNames)
            {
                DateTime currentTime = DateTime.UtcNow;

                if (generatedGroupNames.Any() &&
                    currentTime - TimeSpan.FromMinutes(3) > this.lastGroupNameGeneration)
                {
                    this.generatedGroupNames.Clear();
                }

                string name = PrepareName(currentTime);

                if (generatedGroupNames.Contains(name))
                {
                    // Within the same minute, two-digit suffixes 01 to 98 are tried in order.
                    for (int idxSuffix = 1; idxSuffix < 99; idxSuffix++)
                    {
                        name = PrepareName(currentTime, string.Format("{0:D2}", idxSuffix));

                        if (!generatedGroupNames.Contains(name))
                            break;
                    }
                }

                this.generatedGroupNames.Add(name);
                this.lastGroupNameGeneration = currentTime;

                return name;
            }

            string PrepareName(DateTime currentTime, string suffix = null)
            {
                // The prefix is capped at 37 characters less the suffix length, so a name with its
                // hyphen and ten stamp digits is at most 48 characters. Example: prefix "rg" gives
                // "rg-" followed by yyMMddHHmm.
                int static_length = 37 - (suffix?.Length ?? 0);

                var withPrefix = prefix.Length <= static_length ? prefix : prefix.Substring(0, static_length);

                withPrefix = withPrefix.EndsWith('-') ? withPrefix : withPrefix + '-';

                return string.Format("{0}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}{6}",
                    withPrefix,
                    currentTime.Year % 100,
                    currentTime.Month,
                    currentTime.Day,
                    currentTime.Hour,
                    currentTime.Minute,
                    suffix);
            }
        }

        public string GenerateVMName(string name, HashSet<string> existing)
        {

            // Only the text before the first dot is used, so "host.example" becomes "az-host".
            var tmp = "az-" + name.Split(".").First();
            var vmName = tmp.Length <= 15 ? tmp : tmp.Substring(0, 15);

            if (!existing.Contains(vmName))
                return vmName;

            // A taken name is padded with zeros to 15 characters, then its tail is overwritten by
            // a growing counter: "az-host" becomes "az-host00000000", then "az-host00000001". From
            // 10 on, the counter takes two characters.
            vmName = vmName.PadRight(15, '0');
            var idx = 0;

            while (existing.Contains(vmName))
            {
                idx++;
                vmName = vmName.Substring(0, 15 - idx.ToString().Length) + idx.ToString();
            }

            return vmName;
        }

        private Task<string> GenerateSiteNameAsync(string targetName, bool includeMilliseconds)
        {
            // The millisecond flag is passed to the formatter so that retries get a finer time
            // tag.
            var dateTag = DateTime.UtcNow.FormatWithTimeZone(includeMilliseconds);

            string siteName = null;

            if (string.IsNullOrEmpty(targetName))
            {
                siteName = $"{Messages.AzureSite_DefaultSiteName} ({dateTag})";
            }
            else
            {
                siteName = Messages.AzureSite_RecoverySiteName.SafeFormat($"{targetName} ({dateTag})");
            }

            return this.requestService.GenerateUniqueNameAsync(GraphPath.RecoverySites, siteName);
        }
    }
}
