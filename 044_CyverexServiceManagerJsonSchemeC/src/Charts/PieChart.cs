using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Charts;

/// <summary>
/// This type of Chart is for making chart number by percent.
/// </summary>
public class PieChart : ChartBase
{
    /// <summary>
    /// [Required] key of each slice's numeric value. NameKey from ChartBase gives its label.
    /// </summary>
    [Required]
    public string ValueKey { get; set; } = default!;
    /// <summary>
    /// Select where you want the label to be.
    /// </summary>
    public LabelPosition? LabelPosition { get; set; }
    /// <summary>
    /// if it is true UI show total number of something.
    /// for example if you select the date from April to June, than every month will show its number.
    /// </summary>
    public bool? ShowTotal { get; set; }
}
