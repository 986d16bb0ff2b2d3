using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Schemes.Parts;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Schemes.Attributes;

namespace Cyverex.ServiceManager.UIScheme.Schemes;

[Transformer(typeof(ComplexPropertyPart))]
public class ComplexPropertyScheme : DynamicUIScheme
{
    /// <summary>
    /// This matches URLs that have a "::cyverex.graph." or "::microsoft." segment and end in
    /// "/part", for example "x::microsoft.a/b/part". CutUrlPattern then removes the trailing
    /// "/part".
    /// </summary>
    public override string UrlPattern => ".*::(cyverex\\.graph\\.|microsoft\\.).*/part$";
    public override string CutUrlPattern => @"\/part$";


    public ComplexPropertyScheme(IUISchemeContext context, IGlobalStyles styles, UISchemeSettings uISchemeSettings) : base(context, styles, uISchemeSettings)
    {
        this.Layout = new ComplexPropertyPart(context);
    }
    
}

[Transformer(typeof(DynamicPropertiesTab))]
public class DynamicPropertiesFormScheme : DynamicUIScheme
{
    /// <summary>
    /// This scheme is selected by the "/dynprops" suffix rather than by a regex.
    /// </summary>
    public override string UrlSuffix => "/dynprops";

    public DynamicPropertiesFormScheme(IUISchemeContext context, IGlobalStyles styles, UISchemeSettings uISchemeSettings) : base(context, styles, uISchemeSettings)
    {
        this.Layout = new DynamicPropertiesTab(context, styles);
    }
}
