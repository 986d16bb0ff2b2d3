/*
 * Scheme subtype for panel surfaces, adding a panel type, custom width, title, blocking flag and
 * header item, all nullable; ContextPanel extends it with an icon.
 */
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.Layout;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Surfaces;

public class Panel : Scheme
{
    public PanelType? PanelType { get; set; }        
    public int? CustomWidth { get; set; }
    public string? Title { get; set; }
    public bool? IsBlocking { get; set; }
    public UIItem? Header { get; set; }
}
