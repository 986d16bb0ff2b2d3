/*
 * Declares HomeScheme as a DynamicUIScheme that carries three Transformer attributes and three
 * private string constants for navigation element identifiers.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Navigation;
using Cyverex.ServiceManager.UIScheme.Parts;
using Cyverex.ServiceManager.UIScheme.Schemes.Attributes;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Forms;

namespace Cyverex.ServiceManager.UIScheme.AdminSchemes.Medium
{
    [Transformer(typeof(Nav))]
    [Transformer(typeof(UserMenu))]
    [Transformer(typeof(PageContent))]
    public class HomeScheme : DynamicUIScheme
    {
        /// <summary>
        /// Being private const, these values are fixed at compile time and visible only inside
        /// HomeScheme.
        /// </summary>
        private const string NavPanelId = "navPanel";
        private const string NavContext = "navContext";
        private const string NavToggleButtonId = "navToggleBtn";
    }
}
