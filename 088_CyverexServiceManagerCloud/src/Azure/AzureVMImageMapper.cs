/*
 * Resolves an OS version string to an Azure marketplace VM image for one region. GetImageAsync
 * loads the VM settings once and picks a regex extractor to turn the OS version into an integer
 * version. It then walks the image version map, checks each range against Azure, and caches the
 * first image that exists.
 */
using CyverexResources = Cyverex.ServiceManager.Resources;
using log4net;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using System.Text.RegularExpressions;

namespace Cyverex.ServiceManager.Cloud.Azure
{
    internal class AzureVMImageMapper : IAzureVMImageMapper, ICloudVMImageMapper
    {
        private readonly IAzureSettingsLoader _settingsLoader;
        private readonly ILog _logger;

        private readonly IAzure _azure;
        private readonly Region _region;
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// Keyed by "smalldisk|core|osVersion"; only found images are stored, so failed lookups
        /// query Azure again on each call.
        /// </summary>
        private readonly Dictionary<string, VMImageDescriptor> _descriptors = new();
        private VMSettings _imageMap;

        public AzureVMImageMapper(IAzureSettingsLoader settingsLoader, ILog logger, IAzure azure, Region region, CancellationToken cancellationToken)
        {
            _settingsLoader = settingsLoader;
            _logger = logger;
            _azure = azure;
            _region = region;
            _cancellationToken = cancellationToken;
        }

        private async Task<bool> CheckImageExists(string publisher, string offer, string sku, string version)
            => ((await _azure.VirtualMachineImages.GetImageAsync(_region,
                publisher, offer, sku, version, _cancellationToken)) != null);

        /// <summary>
        /// The range is split on "-" and both ends are inclusive: "10-19" matches 10 through 19,
        /// "-19" has no lower bound, and "10-" has no upper bound. A null range or one without a
        /// dash never matches, and int.Parse throws if the version or a bound is not an integer.
        /// </summary>
        private static bool CheckMatchedVersion(VMImageMatch condition, string version)
        {
            var rng = condition.range?.Split("-");
            if ((rng != null) && (rng.Length >= 2))
            {
                int min = rng[0] == "" ? int.MinValue : int.Parse(rng[0]);
                int max = rng[1] == "" ? int.MaxValue : int.Parse(rng[1]);

                return ((int.Parse(version) >= min) && (int.Parse(version) <= max));
            }
            else return false;
        }

        public async Task<VMImageDescriptor> GetImageAsync(string osVersion,
            bool smalldisk = true, bool core = false)
        {
            // Results are cached per raw osVersion string together with the smalldisk and core
            // flags.
            string cacheKey = $"{smalldisk}|{core}|{osVersion}";
            if (_descriptors.TryGetValue(cacheKey, out VMImageDescriptor descriptor))
                return descriptor;

            if (_imageMap == null)
                _imageMap = await _settingsLoader.LoadVMSettingsAsync();

            // Extractors are tried in settings order, and the first whose regexp matches is used.
            VMImageVersionExtractor? extractor = _imageMap.versionExtractors.FirstOrDefault(x => Regex.IsMatch(osVersion, x.regexp));
            if (extractor == null)
                throw new Exception(string.Format(CyverexResources.Errors.VMImage_CannotParseVersion, osVersion));

            // Every match is rewritten with the replace pattern, so the result must be an integer
            // string for the range checks to work.
            string version = Regex.Replace(osVersion, extractor.regexp, extractor.replace);

            // Entries are tried in order; an entry whose range matches but has no image in the
            // region falls through to the next.
            foreach (VMImageMapEntry entry in _imageMap.imageVersionMap)
            {
                // find a range inside that interval
                if (entry.conditions.Any(x => CheckMatchedVersion(x, version)))
                {
                    // construct name
                    var sku_base = entry.sku + ((core && (entry.core_postfix != null)) ? entry.core_postfix : "");
                    // With core and smalldisk set, a sku "x" with postfixes "-c" and "-s" becomes
                    // "x-c-s".
                    var sku = sku_base + ((smalldisk && (entry.smalldisk_postfix != null)) ? entry.smalldisk_postfix : "");

                    // check exists
                    bool found = await CheckImageExists(entry.publisher, entry.offer, sku, entry.version);
                    if (!found)
                    {
                        // The fallback drops only the smalldisk postfix and keeps any core
                        // postfix.
                        sku = sku_base;
                        found = await CheckImageExists(entry.publisher, entry.offer, sku, entry.version);
                    }

                    if (found)
                    {
                        descriptor = new()
                        {
                            publisher = entry.publisher,
                            offer = entry.offer,
                            sku = sku,
                            version = entry.version
                        };

                        _descriptors.Add(cacheKey, descriptor);

                        return descriptor;
                    }
                }
            }

            // Reached when no range matches or no matching image exists in the region.
            throw new Exception(string.Format(CyverexResources.Errors.VMImage_NotFoundApplicable, osVersion));
        }
    }
}
