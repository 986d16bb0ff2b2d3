/*
 * Serves the navigation-property edit form, whose layout is a NavigationPropertyTab built without
 * a context and whose URL is matched by regular expressions.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Schemes.Attributes;
using Cyverex.ServiceManager.UIScheme.Schemes.Parts;

namespace Cyverex.ServiceManager.UIScheme.Schemes
{
    [Transformer(typeof(NavigationPropertyTab))]
    public class NavigationPropertyFormScheme : DynamicUIScheme
    {
        public NavigationPropertyFormScheme(IUISchemeContext context, IGlobalStyles styles, UISchemeSettings uISchemeSettings) : base(context, styles, uISchemeSettings)
        {
            Layout = new NavigationPropertyTab();
        }

        public override string CutUrlPattern => @"(prop\/)|(\/edit$)";

        /// <summary>
        /// The lookahead requires "prop/" somewhere in the path and the match must end in "/edit";
        /// "x/prop/y/edit" matches whole. CutUrlPattern matches exactly those two pieces.
        /// </summary>
        public override string UrlPattern => @"(?=.*prop\/)(.*\/edit$)";
    }
}
