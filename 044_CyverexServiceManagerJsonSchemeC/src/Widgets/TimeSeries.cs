using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Charts;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Widgets;

/// <summary>
/// This Widget is to display time series.
/// Only allowed in Right Panel.
/// </summary>
public class TimeSeries : DatasetWidget
{
    /// <summary>
    /// Inherits the dataset Url and PropertyPath from DatasetWidget.
    /// </summary>
    public TimeSeries(ISchemeRequestContext context) : base(context)
    {
    }

    /// <summary>
    /// Both the chart and the period options are [Required], so a validated instance has neither
    /// one null.
    /// </summary>
    [Required]
    public LineChart? LineChart { get; set; }

    /// <summary>
    /// Time options for Split By.
    /// </summary>
    [Required]
    public IEnumerable<DropdownOption>? PeriodOptions { get; set; }
    /// <summary>
    /// Run-Button to get time series data.
    /// </summary>
    public Button? RunButton { get; set; }
    /// <summary>
    /// if you want to View More string.
    /// </summary>
    public string? ViewAllTitle { get; set; }
}
