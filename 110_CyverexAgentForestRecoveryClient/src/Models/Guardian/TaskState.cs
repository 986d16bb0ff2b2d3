/*
 * Lists task states from none and idle through cancelled.
 */
namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian;

public enum TaskState
{
    none,

    idle,

    starting,

    started,

    cancelling,

    cancelled
}
