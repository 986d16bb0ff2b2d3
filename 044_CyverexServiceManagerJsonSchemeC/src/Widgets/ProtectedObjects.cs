using Cyverex.ServiceManager.JsonScheme.Contracts.Charts;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Widgets;

/// <summary>
/// This widget is for Marking ProtctedObject.
/// Only allowed in Right Panel.
/// </summary>
public class ProtectedObjects : DatasetWidget
{
    /// <summary>
    /// Inherits Url, PropertyPath and the empty-state fields from DatasetWidget.
    /// </summary>
    public ProtectedObjects(ISchemeRequestContext context) : base(context)
    {
    }
    /// <summary>
    /// In Protected Objects Chart is Pie
    /// so user can not use another Chart type.
    /// </summary>
    [Required]
    public PieChart? Chart { get; set; }
}
