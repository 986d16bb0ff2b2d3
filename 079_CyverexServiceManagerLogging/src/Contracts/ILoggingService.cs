/*
 * Manages diagnostic logging: reads and applies loggingSettings, enables at a logLevel with
 * optional clearing, disables with optional sending plus comments, collects to an optional path,
 * clears, sends to a list of addresses and dumps any object to a named file.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Logging.Contracts;

public interface ILoggingService
{
	Task<loggingSettings> GetSettingAsync();

	Task ReconfigureAsync(loggingSettings settings);

	Task EnableAsync(logLevel level, bool clear);

	Task DisableAsync(bool send = false, string ticket = null, string comments = null);

	Task CollectAsync(string path = null, bool clear = true);

	Task ClearAsync();

	Task SendAsync(string[] addresses, string ticket = null, string comments = null);

	Task DumpAsync(object content, string fileName);
}
