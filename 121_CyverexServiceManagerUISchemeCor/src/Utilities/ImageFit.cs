/*
 * Ways an image fits its frame, such as contain, cover or centered.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Utilities;

public enum ImageFit
{
    Center,
    Contain,
    Cover,
    None,
    CenterCover,
}
