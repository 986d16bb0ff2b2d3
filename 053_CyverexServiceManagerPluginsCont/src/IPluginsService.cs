/*
 * Contract exposing one asynchronous start operation; what starting does is left to
 * implementations.
 */
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Plugins.Contracts;

public interface IPluginsService
{
    Task StartAsync();
}
