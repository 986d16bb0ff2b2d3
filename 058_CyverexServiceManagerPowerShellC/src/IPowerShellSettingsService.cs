/*
 * Contract for checking the connection within a timeout and for reading, replacing or resetting
 * the PowerShell settings.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.PowerShell;

namespace Cyverex.ServiceManager.PowerShell.Contracts
{
	public interface IPowerShellSettingsService
    {
		Task CheckConnectionAsync(int timeout);

		Task ReconfigureAsync(powerShellSettings update);

		Task<powerShellSettings> GetSettingAsync();

		Task<powerShellSettings> ResetSettingsAsync();
	}
}
