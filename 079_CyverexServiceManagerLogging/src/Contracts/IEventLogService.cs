/*
 * Turns event logging on, off or reconfigures it, either as a whole or separately for the service
 * and change logs, checks whether a severity is enabled and supplies default settings.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Logging.Contracts;

public interface IEventLogService
{
	eventLogSettings Settings { get; }

	Task EnableAsync();

	Task EnableServiceLogAsync();

	Task EnableChangeLogAsync();

	Task DisableAsync();

	Task DisableServiceLogAsync();

	Task DisableChangeLogAsync();

	Task ReconfigureAsync();

	Task<bool> IsLevelEnabledAsync(severity severity);

	eventLogSettings GetDefaultSettings();
}
