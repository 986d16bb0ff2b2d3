/*
 * Contract for running a diagnostic command with timeout, wait, output-collection and row-limit
 * options.
 */
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IDiagnosticsService
{
    Task RunCommandAsync(string command, bool master, bool collectOutput, int timeout, bool wait, int maxRows);
}
