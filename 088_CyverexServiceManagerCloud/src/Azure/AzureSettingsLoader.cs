/*
 * Reads Azure recovery-site settings from two packed files: a JSON VM settings package,
 * deserialized into VMSettings, and an ARM deployment template, returned as raw text or parsed for
 * a partner GUID. GetDefaultSiteSetting and GetPartnerGuidAsync wrap the direct loaders in the
 * shared cache with absolute expiry, seven days and one day respectively.
 */
using System.IO;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Plugins.Contracts;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.ServiceManager.Cloud.Azure
{
  internal class AzureSettingsLoader : IAzureSettingsLoader, ICloudSettingsLoader
  {
    private readonly IPackedFile _vmSettingsData;
    private readonly IPackedFile _recoverySiteDeploymentTemplate;
    private readonly ILog _logger;
    private readonly ICacheService _cache;

    public AzureSettingsLoader(
      IFactory<IPackedFile> packedFileFactory,
      ICacheService cache,
      ILog logger)
    {
      _logger = logger;

      // Both packed-file handles are created once with fixed relative paths; each load method
      // opens a new stream from them and disposes it afterwards.
      _vmSettingsData = packedFileFactory.CreateInstance(new object[] {
        "plugins/azurerecoverysite/AzureVMSettings.expkg" });

      _recoverySiteDeploymentTemplate = packedFileFactory.CreateInstance(new object[] {
        "plugins/azurerecoverysite/RecoverySiteARMTemplate.expkg" });

      _cache = cache;
    }

    public async Task<VMSettings> LoadVMSettingsAsync()
    {
      var serializer = new JsonSerializer();

      using (var stream = await _vmSettingsData.LoadPackedFileAsync())
      using (var sr = new StreamReader(stream))
      using (var jsonTextReader = new JsonTextReader(sr))
      {
        return serializer.Deserialize<VMSettings>(jsonTextReader);
      }
    }
    public async Task<string> LoadDeploymentTemplateAsync()
    {
      using (var stream = await _recoverySiteDeploymentTemplate.LoadPackedFileAsync())
      using (var reader = new StreamReader(stream))
      {
        return await reader.ReadToEndAsync();
      }
    }
    public async Task<IDefaultSiteSettings> GetDefaultSiteSetting()
    {
      // Absolute expiry means a changed settings package is only picked up after the seven-day
      // entry lapses, since the fixed key is reused.
      return await _cache.GetOrAddAbsoluteAsync(
        key: "AzureSettingsLoader.GetDefaultSiteSetting",
        factory: async () =>
        {
          return await LoadVMSettingsAsync();
        },
        timeout: System.TimeSpan.FromDays(7)
        );
    }

    public Task<string> GetPartnerGuidAsync()
    {
      // Caches whatever LoadPartnerGuidAsync returns, including the empty string for a missing
      // GUID, for one day.
      return _cache.GetOrAddAbsoluteAsync(
        key: "AzureSettingsLoader.GetPartnerGuidAsync",
        factory: () =>
        {
          return LoadPartnerGuidAsync();
        },
        timeout: System.TimeSpan.FromDays(1)
        );
    }

    public async Task<string> LoadPartnerGuidAsync()
    {
      using (var stream = await _recoverySiteDeploymentTemplate.LoadPackedFileAsync())
      using (var sr = new StreamReader(stream))
      using (var jsonTextReader = new JsonTextReader(sr))
      {
        var json = new JsonSerializer().Deserialize<JObject>(jsonTextReader);
        // The null-conditional covers a template without parameters.partnerGuid.defaultValue,
        // which yields null here instead of throwing.
        var result = json.SelectToken("parameters.partnerGuid.defaultValue")?.ToString();

        if (result == null)
        {
          _logger.Error("ARM template doesn't contain Partner Guid specified in parameters");
        }

        // Callers receive an empty string rather than null when the GUID is absent, after the
        // error has been logged.
        return result ?? string.Empty;
      }
    }
  }
}
