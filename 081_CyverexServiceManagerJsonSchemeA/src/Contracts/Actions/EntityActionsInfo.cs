/*
 * Record holding an entity's actions together with whether deleting that entity is supported.
 */
namespace Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;

public record EntityActionsInfo(ActionInfo[] Actions, bool IsDeleteSupported);
