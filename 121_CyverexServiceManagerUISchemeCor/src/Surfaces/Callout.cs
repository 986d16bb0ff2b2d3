/*
 * Popup container tied to the component named in TargetComponentId. Hidden defaults to false.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Surfaces;
public class Callout : UIContainer
{
    public int? GapSpace { get; set; }
    public bool Hidden { get; set; }
    [Required]
    public string TargetComponentId { get; set; }
}
