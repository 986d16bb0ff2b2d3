/*
 * Text size variants, ordered from tiny up to mega.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Utilities;

public enum TextVariants
{
    Tiny,
    XSmall,
    Small,
    SmallPlus,
    Medium,
    MediumPlus,
    Large,
    XLarge,
    XxLarge,
    SuperLarge,
    Mega
}
