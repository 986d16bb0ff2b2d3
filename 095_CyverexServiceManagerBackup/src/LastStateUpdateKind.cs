/*
 * Outcome kinds for a last-state update, with None as the zero default.
 */
namespace Cyverex.ServiceManager.Backup;

public enum LastStateUpdateKind
{
    None = 0,
    Created,
    PreCreated,
    PostCreated,
    Modified,
    Intact,
    Failed,
}
