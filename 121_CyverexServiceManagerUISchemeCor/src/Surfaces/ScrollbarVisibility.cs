/*
 * Scrollbar visibility, either automatic or always shown.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Surfaces;

public enum ScrollbarVisibility
{
    Auto,
    Always
}
