/*
 * Maps an operating-system version string to a marketplace image descriptor that exists in one
 * region. Settings are loaded on the first uncached call and kept afterwards. The first matching
 * version extractor turns the string into an integer. Map entries are then tried in order, and
 * each entry whose ranges accept that integer is checked against Azure. Found descriptors are
 * cached, keyed by the version and both flags.
 */
using Cyverex.ServiceManager.Cloud;
using Cyverex.ServiceManager.Resources;
using log4net;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery
{
    internal class VMImageMapper : IVMImageMapper
    {
        private readonly IAzureVMSettingsLoader _settingsLoader;
        private readonly ILog _logger;
        private readonly IAzure _azure;
        private readonly Region _region;
        private readonly CancellationToken _cancellationToken;

        private AzureVMSettings _imageMap;
        private Dictionary<string, VMImageDescriptor> _descriptors = new Dictionary<string, VMImageDescriptor>();

        public VMImageMapper(IAzureVMSettingsLoader settingsLoader, ILog logger, IAzure azure, Region region, CancellationToken cancellationToken)
        {
            _settingsLoader = settingsLoader;
            _logger = logger;
            _azure = azure;
            _region = region;
            _cancellationToken = cancellationToken;
        }

        private async Task<bool> CheckImageExists(string publisher, string offer, string sku, string version)
        {
            return await _azure.VirtualMachineImages.GetImageAsync(_region, publisher, offer, sku, version, _cancellationToken) != null;
        }

        /// <summary>
        /// "10-20" accepts 10 through 20, "-20" has no lower bound and "10-" has no upper bound. A
        /// null range, or one without a dash, matches nothing. A version or bound that is not an
        /// integer makes int.Parse throw.
        /// </summary>
        private bool CheckMatchedVersion(VMImageMatch condition, string version)
        {
            var range = condition.range?.Split("-");
            if (range != null && range.Length >= 2)
            {
                int rangefrom = range[0] == "" ? int.MinValue : int.Parse(range[0]);
                int rangeto = range[1] == "" ? int.MaxValue : int.Parse(range[1]);
                return int.Parse(version) >= rangefrom && int.Parse(version) <= rangeto;
            }
            return false;
        }

        public async Task<VMImageDescriptor> GetImageAsync(string osVersion, bool smalldisk = true, bool core = false)
        {
            // Only successful lookups are cached, per osVersion together with the smalldisk and
            // core flags. Failures are searched again on the next call.
            var cacheKey = $"{smalldisk}|{core}|{osVersion}";
            if (_descriptors.TryGetValue(cacheKey, out var descriptor))
            {
                return descriptor;
            }

            if (_imageMap == null)
            {
                _imageMap = await _settingsLoader.LoadSettingsAsync();
            }

            // Extractors are tried in settings order, so an earlier, broader pattern wins over a
            // later one.
            var extractor = _imageMap.versionExtractors.FirstOrDefault(x => Regex.IsMatch(osVersion, x.regexp));
            if (extractor == null)
            {
                throw new System.Exception(string.Format(Errors.VMImage_CannotParseVersion, osVersion));
            }
            // The result must be a plain integer, because CheckMatchedVersion parses it with
            // int.Parse.
            string version = Regex.Replace(osVersion, extractor.regexp, extractor.replace);

            // If an entry's range matches but its image is absent in the region, the search
            // continues with later entries.
            foreach (var map in _imageMap.imageVersionMap)
            {
                if (map.conditions.Any(x => CheckMatchedVersion(x, version)))
                {
                    // With sku "x", core_postfix "-c" and smalldisk_postfix "-s", a core,
                    // small-disk request tries "x-c-s" and then falls back to "x-c". A null
                    // postfix adds nothing.
                    string skuBase = $"{map.sku}{(core && map.core_postfix != null ? map.core_postfix : "")}";
                    string sku = $"{skuBase}{(smalldisk && map.smalldisk_postfix != null ? map.smalldisk_postfix : "")}";
                    bool exists = await CheckImageExists(map.publisher, map.offer, sku, map.version);
                    if (!exists)
                    {
                        // Try to find SKU without small_disk
                        sku = skuBase;
                        exists = await CheckImageExists(map.publisher, map.offer, sku, map.version);
                    }
                    if (exists)
                    {
                        descriptor = new VMImageDescriptor
                        {
                            publisher = map.publisher,
                            offer = map.offer,
                            sku = sku,
                            version = map.version
                        };

                        _descriptors.Add(cacheKey, descriptor);
                        return descriptor;
                    }
                }
            }

            // Reached when no entry matches the version, or when none of the matching images
            // exists.
            throw new System.Exception(string.Format(Errors.VMImage_NotFoundApplicable, osVersion));
        }
    }
}
