/*
 * Maps an OS version string to a concrete machine image on EC2. GetImageAsync loads the VM
 * settings from the settings loader once and keeps them. It applies the first version-extractor
 * regex that matches, turning the input into a version number. It then walks the image-version map
 * in order, and the first entry whose range conditions match and whose publisher/offer query finds
 * an AMI becomes the descriptor. That descriptor is cached under the raw input string, so later
 * calls skip both the settings and EC2.
 */
using Cyverex.ServiceManager.Resources;
using log4net;
using System.Threading;

namespace Cyverex.ServiceManager.Cloud.AWS
{
    internal class AwsVMImageMapper : IAwsVMImageMapper, ICloudVMImageMapper
    {
        private readonly IAwsSettingsLoader _settingsLoader;
        private readonly ILog _logger;
        private readonly Amazon.EC2.AmazonEC2Client _awsClient;
        private readonly CancellationToken _cancellationToken;
        private VMSettings _imageMap;
        private readonly Dictionary<string, VMImageDescriptor> _descriptors = new();
        public AwsVMImageMapper(IAwsSettingsLoader settingsLoader, ILog logger, Amazon.EC2.AmazonEC2Client awsClient, CancellationToken cancellationToken)
        {
            _settingsLoader = settingsLoader;
            _logger = logger;
            _awsClient = awsClient;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Asks EC2 for public x86_64 machine images owned by the publisher (as owner and owner
        /// alias) whose name matches the offer, and returns the newest by CreationDate. Returns
        /// null when the response has no images or none match.
        /// </summary>
        private async Task<string?> FindLatestImageAmi(string publisher, string offer)
        {
            var response = await _awsClient.DescribeImagesAsync(new Amazon.EC2.Model.DescribeImagesRequest
            {
                Owners = new List<string> { publisher },
                Filters = new List<Amazon.EC2.Model.Filter>
                {
                    new Amazon.EC2.Model.Filter
                    {
                        Name = "architecture",
                        Values = new List<string> { "x86_64" }
                    },
                    new Amazon.EC2.Model.Filter
                    {
                        Name = "image-type",
                        Values = new List<string> { "machine" }
                    },
                    new Amazon.EC2.Model.Filter
                    {
                        Name = "is-public",
                        Values = new List<string> { "true" }
                    },
                    new Amazon.EC2.Model.Filter
                    {
                        Name = "owner-alias",
                        Values = new List<string> { publisher }
                    },
                    new Amazon.EC2.Model.Filter
                    {
                        Name = "name",
                        Values = new List<string> { offer }
                    }
                }
            }, _cancellationToken);
            return response.Images?.OrderByDescending(x => x.CreationDate).FirstOrDefault()?.ImageId;
        }
        /// <summary>
        /// A range is "from-to", and an empty side is open-ended. Example: range "10-" with version
        /// "12" gives 10..int.MaxValue, so true; range "-8" with "12" gives int.MinValue..8, so
        /// false. A null range or one without a dash returns false, and a non-numeric bound or
        /// version makes int.Parse throw.
        /// </summary>
        private static bool CheckMatchedVersion(VMImageMatch condition, string version)
        {
            string[]? splitted = condition.range?.Split("-");
            if (splitted?.Length >= 2)
            {
                int fromSegment = splitted[0] == "" ? int.MinValue : int.Parse(splitted[0]);
                int toSegment = splitted[1] == "" ? int.MaxValue : int.Parse(splitted[1]);
                return int.Parse(version) >= fromSegment && int.Parse(version) <= toSegment;
            }
            return false;
        }
        public async Task<VMImageDescriptor> GetImageAsync(string osVersion, bool smalldisk = true, bool core = false)
        {
            // Cached results are keyed by the raw osVersion string alone.
            if(_descriptors.TryGetValue(osVersion, out var descriptor))
            {
                return descriptor;
            }

            if (_imageMap == null)
            {
                _imageMap = await _settingsLoader.LoadVMSettingsAsync();
            }


            // Extractors are tried in settings order, and the first whose regexp matches anywhere
            // in osVersion wins.
            var rule = _imageMap.versionExtractors.FirstOrDefault(x => System.Text.RegularExpressions.Regex.IsMatch(osVersion, x.regexp));
            if (rule == null)
            {
                throw new Exception(string.Format(Errors.VMImage_CannotParseVersion, osVersion));
            }

            // For example, a regexp "^Windows Server (\d+).*$" with replace "$1" would turn
            // "Windows Server 2019 Datacenter" into "2019", which CheckMatchedVersion then parses
            // as an int.
            var version = System.Text.RegularExpressions.Regex.Replace(osVersion, rule.regexp, rule.replace);

            foreach (var entry in _imageMap.imageVersionMap)
            {
                if (entry.conditions.Any(x => CheckMatchedVersion(x, version)))
                {
                    // With core set, core_postfix replaces the offer entirely as the image name
                    // filter; it is not appended.
                    var offer = (core && entry.core_postfix != null) ? entry.core_postfix : entry.offer;
                    var resolved = await FindLatestImageAmi(entry.publisher, offer!);
                    // An entry whose query finds no image does not stop the loop, so later entries
                    // are still tried before the final throw.
                    if (!string.IsNullOrEmpty(resolved))
                    {
                        descriptor = new VMImageDescriptor
                        {
                            publisher = entry.publisher,
                            offer = offer,
                            sku = resolved,
                            version = entry.version
                        };
                        _descriptors.Add(osVersion, descriptor);
                        return descriptor;
                    }
                }
            }

            throw new Exception(string.Format(Errors.VMImage_NotFoundApplicable, osVersion));
        }
    }
}
