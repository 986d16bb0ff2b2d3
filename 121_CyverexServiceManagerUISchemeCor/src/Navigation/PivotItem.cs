/*
 * One tab of a Pivot: header text, scheme path, object id and optional extra views.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Cyverex.ServiceManager.UIScheme.Core.Actions;

namespace Cyverex.ServiceManager.UIScheme.Core.Navigation;

public class PivotItem
{
    [Required]
    public string HeaderText { get; set; }

    [Required]
    public string SchemePath { get; set; }
    [Required]
    public string ObjectId { get; set; }
    public string NewSchemePath { get; set; }
    public string CustomView { get; set; }

    /// <summary>
    /// System.Text.Json leaves this out of the JSON it writes and reads.
    /// </summary>
    [JsonIgnore]
    public long? NavigationPropertyPosition { get; set; }
}
