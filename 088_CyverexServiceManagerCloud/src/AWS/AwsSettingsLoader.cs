/*
 * Loads AWS virtual machine settings and a recovery site deployment template from two packed
 * files. The settings file is parsed as JSON into AwsVMSettings, and the template is returned as
 * raw text. GetAwsVMSettingsAsync and GetDefaultSiteSetting read the settings through the cache,
 * while LoadVMSettingsAsync reads and parses the file again on each call.
 */
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Plugins.Contracts;
using log4net;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Cloud.AWS
{
    internal class AwsSettingsLoader : IAwsSettingsLoader
    {
        private readonly IPackedFile _vmSettingsData;
        private readonly IPackedFile _recoverySiteDeploymentTemplate;
        private readonly ILog _logger;
        private readonly ICacheService _cache;

        public AwsSettingsLoader(
          IFactory<IPackedFile> packedFileFactory,
          ICacheService cache,
          ILog logger)
        {
            _logger = logger;
            _cache = cache;
            // Both packed files are bound once here, and their contents are read only when a load
            // method runs.
            _vmSettingsData = packedFileFactory.CreateInstance(new object[] { "plugins/azurerecoverysite/AwsVMSettings.expkg" });
            _recoverySiteDeploymentTemplate = packedFileFactory.CreateInstance(new object[] { "plugins/azurerecoverysite/AwsRecoverySiteCFTemplate.expkg" });
        }

        public async Task<VMSettings> LoadVMSettingsAsync() => await LoadAwsVMSettingsAsync();

        private async Task<AwsVMSettings> LoadAwsVMSettingsAsync()
        {
            var serializer = new JsonSerializer();
            using var stream = await _vmSettingsData.LoadPackedFileAsync();
            using var streamReader = new StreamReader(stream);
            using var reader = new JsonTextReader(streamReader);
            return serializer.Deserialize<AwsVMSettings>(reader);
        }

        public async Task<string> LoadDeploymentTemplateAsync()
        {
            using var stream = await _recoverySiteDeploymentTemplate.LoadPackedFileAsync();
            using var reader = new StreamReader(stream);
            return await reader.ReadToEndAsync();
        }

        public async Task<AwsVMSettings> GetAwsVMSettingsAsync()
        {
            // The expiry is absolute: a cached result is dropped seven days after it was added,
            // however often it is read, and the next call loads the file again.
            return await _cache.GetOrAddAbsoluteAsync("AwsSettingsLoader.GetDefaultSiteSetting",
                async () => await LoadAwsVMSettingsAsync(), TimeSpan.FromDays(7));
        }

        public async Task<IDefaultSiteSettings> GetDefaultSiteSetting() => await GetAwsVMSettingsAsync();
    }
}
