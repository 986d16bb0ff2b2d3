/*
 * Extends EntityActionsInfo for entity sets by adding new-object actions, passing Actions and
 * IsDeleteSupported on to the base record.
 */
namespace Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;

public record EntitySetActionsInfo(ActionInfo[] Actions, bool IsDeleteSupported, NewObjectActionInfo[] NewObjectActionsInfo) : EntityActionsInfo(Actions, IsDeleteSupported);
