/*
 * Declares reading the reporting settings, validating a proposed update object and reloading the
 * settings, all asynchronously.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;

namespace Cyverex.ServiceManager.Reporting;

public interface ISettingsService
{
	Task<reportingSettings> GetSettingAsync();
	Task ValidateUpdateAsync(GraphObject update);
	Task ReloadAsync();
}
