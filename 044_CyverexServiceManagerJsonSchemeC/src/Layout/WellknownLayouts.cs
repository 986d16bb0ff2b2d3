/*
 * Holds a shared layout marker string, HorizontalSpacer, set to a dash.
 */
namespace Cyverex.ServiceManager.JsonScheme.Contracts.Layout;

public class WellknownLayouts
{
    public static readonly string HorizontalSpacer = "-";
}
