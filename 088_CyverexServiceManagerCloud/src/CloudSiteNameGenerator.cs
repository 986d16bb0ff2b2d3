/*
 * Builds names for recovery sites and virtual machines. A site name joins a localized template,
 * the target name and a UTC timestamp, and the result goes through the request service's
 * unique-name call. CreateUniqueSiteAsync creates a site with such a name. On a conflict it waits
 * a short random time and retries with a name that includes milliseconds. VM names are built
 * locally and checked against a set of taken names that the caller supplies.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Resources;
using log4net;

namespace Cyverex.ServiceManager.Cloud
{
    internal class CloudSiteNameGenerator : ICloudSiteNameGenerator
    {
        private readonly IRequestService requestService;
        private readonly ILog logger;

        public CloudSiteNameGenerator(IRequestService requestService, ILog logger)
        {
            this.requestService = requestService;
            this.logger = logger;
        }

        public Task<string> GenerateSiteNameAsync(string targetName) => GenerateSiteNameAsync(targetName, false);

        /// <summary>
        /// A name is generated here only when the caller left it empty. On a conflict, the name is
        /// replaced by a generated one even if the caller chose it.
        /// </summary>
        public async Task<cloudRecoverySite> CreateUniqueSiteAsync(cloudRecoverySite site, string targetName)
        {
            cloudRecoverySite createResult;

            if (string.IsNullOrEmpty(site.name))
                site.name = await GenerateSiteNameAsync(targetName).ConfigureAwait(false);

            var idxAttempt = 1;
            while (true)
            {
                try
                {
                    createResult = await requestService.CreateAsync<cloudRecoverySite>(GraphPath.RecoverySites, site).ConfigureAwait(false);
                    break;
                }
                catch (ConflictException)
                {
                    // The first conflict occurs with idxAttempt at 1, so up to 31 create calls are
                    // made, and the conflict from the 31st call is rethrown.
                    if (idxAttempt > 30)
                        throw;

                    // Waits a random 10 to 299 milliseconds, which spreads out concurrent creators
                    // that picked the same name.
                    await Task.Delay(new Random().Next(10, 300)).ConfigureAwait(false);

                    site.name = await GenerateSiteNameAsync(targetName, true).ConfigureAwait(false);
                }
                idxAttempt++;
            }

            return createResult;
        }

        private Task<string> GenerateSiteNameAsync(string targetName, bool includeMilliseconds)
        {
            var dateString = DateTime.UtcNow.FormatWithTimeZone(includeMilliseconds);

            string siteName = null;

            if (string.IsNullOrEmpty(targetName))
                siteName = Messages.RecoverySite_DefaultSiteName + " (" + dateString + ")";
            else
                siteName = Messages.RecoverySite_RecoverySiteName.SafeFormat(targetName + " (" + dateString + ")");

            return requestService.GenerateUniqueNameAsync(GraphPath.RecoverySites, siteName);
        }

        public string GenerateVMName(string name, HashSet<string> existing)
        {
            // Keeps only the text before the first dot, adds the "cg-" prefix and cuts the result
            // to 15 characters, so every name returned is at most 15 characters long. A null name
            // or a null set throws.
            var assetName = "cg-" + name.Split(new string[] { "." }, StringSplitOptions.None).First();
            var vmName = assetName.Length <= 15 ? assetName : assetName.Substring(0, 15);

            if (!existing.Contains(vmName))
            {
                return vmName;
            }

            // Example: if "cg-web01" is taken, the padded "cg-web010000000" is returned when free.
            // Otherwise the suffix overwrites the tail: "cg-web010000001", then "cg-web010000002",
            // and from 10 on "cg-web010000010".
            vmName = vmName.PadRight(15, '0');
            var idx = 0;
            while (existing.Contains(vmName))
            {
                idx++;
                vmName = vmName.Substring(0, 15 - idx.ToString().Length) + idx.ToString();
            }

            return vmName;
        }
    }
}
