using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Filtering;

/// <summary>
/// Annotations of items by Quick Filter Bar like Quick filter.
/// </summary>
public class QuickFilterBar : UIItem
{
    /// <summary>
    /// Any FormField subclass may be a filter annotation. Each is serialized by its runtime type.
    /// </summary>
    public IEnumerable<FormField>? Annotations { get; set; }
    /// <summary>
    /// If it is true this option will show in UI
    /// </summary>
    public bool? ShowSavedQueries { get; set; }
}
