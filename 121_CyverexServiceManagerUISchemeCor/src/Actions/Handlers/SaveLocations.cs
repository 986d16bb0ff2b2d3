/*
 * Enumerates three save locations: local storage, session storage and memory.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

public enum SaveLocations
{
    LocalStorage,
    SessionStorage,
    Memory,
}
