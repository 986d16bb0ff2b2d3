/*
 * Distinguishes contextual menu entries: normal items, dividers, headers and sections.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Commands;

public enum ContextualMenuItemType
{
    Normal,
    Divider,
    Header,
    Section
}
