/*
 * CSS display values for flex, block, inline and hidden elements.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Styles;

public enum Display
{
    Flex,
    Block,
    Inline,
    None
}
