/*
 * Phases of a check-for-updates operation, from start to finish.
 */
namespace Cyverex.ServiceManager.Plugins;

public enum checkUpdateState
{
    start = 0,
    progress = 1,
    finish = 2,
}
