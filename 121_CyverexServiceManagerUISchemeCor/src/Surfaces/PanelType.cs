/*
 * Panel size and anchoring options, including fixed, fluid, custom and close-only variants.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Surfaces;

public enum PanelType
{
    SmallFluid,
    SmallFixedFar,
    SmallFixedNear,
    Medium,
    Large,
    LargeFixed,
    ExtraLarge,
    Custom,
    CustomNear,
    MediumFixedFar,
    CloseOnly
}
