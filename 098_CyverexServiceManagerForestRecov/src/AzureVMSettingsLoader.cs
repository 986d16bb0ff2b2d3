/*
 * Reads Azure VM settings as JSON from a packed file. The constructor gets the packed file from a
 * factory, and LoadSettingsAsync opens its stream and deserializes it into an AzureVMSettings
 * object.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Plugins.Contracts;
using log4net;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery
{
    internal class AzureVMSettingsLoader : IAzureVMSettingsLoader
    {
        readonly IPackedFile _azureVMSettingsData;
        readonly ILog _logger;

        public AzureVMSettingsLoader(
            IFactory<IPackedFile> packedFileFactory,
            ILog logger)
        {
            _logger = logger;
            // The path is fixed, so every instance reads the same package.
            _azureVMSettingsData = packedFileFactory.CreateInstance(new object[] { "plugins/azurerecoverysite/AzureVMSettings.expkg" });
        }

        public async Task<AzureVMSettings> LoadSettingsAsync()
        {
            var serializer = new JsonSerializer();

            // The using blocks dispose the JSON reader, stream reader and stream only after
            // Deserialize has returned its result.
            using (var stream = await _azureVMSettingsData.LoadPackedFileAsync())
            using (var data = new StreamReader(stream))
            using (var json = new JsonTextReader(data))
                return serializer.Deserialize<AzureVMSettings>(json);
        }
    }
}
