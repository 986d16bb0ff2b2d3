using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.Lists;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Widgets;

/// <summary>
/// Widget in this type is like a DetailsList and have same props.
/// </summary>
public class ODataWidget : Widget
{
    /// <summary>
    /// The table shape, columns and data source all come from Scheme; the widget adds only its
    /// title and header options.
    /// </summary>
    public ODataWidget(ISchemeRequestContext context) : base(context)
    {

    }

    /// <summary>
    /// Null means the widget carries no table description.
    /// </summary>
    public ContentScheme? Scheme { get; set; }
}
