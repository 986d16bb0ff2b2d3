/*
 * Serves the edit form for an object's general properties under the "/general/edit" suffix, with a
 * GeneralPropertiesTab as its whole layout.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Schemes.Attributes;
using Cyverex.ServiceManager.UIScheme.Schemes.Parts;

namespace Cyverex.ServiceManager.UIScheme.Schemes
{
    [Transformer(typeof(GeneralPropertiesTab))]
    public class GeneralPropertiesFormScheme : DynamicUIScheme
    {
        public override string UrlSuffix => "/general/edit";

        public GeneralPropertiesFormScheme(IUISchemeContext context, IGlobalStyles styles, UISchemeSettings uISchemeSettings) : base(context, styles, uISchemeSettings)
        {
            // No child context is created here; the tab receives the context passed in.
            Layout = new GeneralPropertiesTab(context);
        }
    }
}
