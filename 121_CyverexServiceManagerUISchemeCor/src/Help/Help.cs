/*
 * Declares a UIComponent subtype that adds no members of its own.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Help
{
    public class Help : UIComponent
    {
    }
}
