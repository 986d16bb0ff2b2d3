/*
 * Tab strip component whose required Items are the PivotItem tabs.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.UIScheme.Core.Extentions;

namespace Cyverex.ServiceManager.UIScheme.Core.Navigation;

public class Pivot : UIComponent
{
    [Required]
    public IEnumerable<PivotItem> Items { get; set; }
}
