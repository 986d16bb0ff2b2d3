/*
 * Filter menu settings: the query URL and target type, plus optional feature flags.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Forms;
public class FilterMenu
{
    public string QueryUrl { get; set; }
    public string TargetType { get; set; }
    public bool? AllowCustomFilters { get; set; }
    public bool? HasQuickFilter { get; set; }
    public bool? BuiltIn { get; set; }
}
