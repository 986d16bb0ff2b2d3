using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.UserControls.Alerts;

/// <summary>
/// Panel definition that will be represented in the UI
/// Please note that the call to service newAlerts endpoint will be made every 8-20 seconds
/// </summary>
public class AlertPanel : UserControl
{
    /// <summary>
    /// Panel title
    /// </summary>
    [Required]
    public string Title { get; set; }

    /// <summary>
    /// Web-safe alerts status url, that result as Integer and also render it visually. 
    /// Please note that the call to this endpoint will be made every 8-20 seconds
    /// </summary>
    [Required]
    public string NewAlertsStatusUrl { get; set; }

    /// <summary>
    /// Url of newAlerts to get/post the list of new alerts assigned to the user from provider.
    /// This call can be made when drop-down list actually must be opened, or can be potentially made every 8-20 seconds.
    /// </summary>
    [Required]
    public string NewAlertsUrl { get; set; }

    /// <summary>
    /// Url of dismissAlerts to dismiss new alerts assigned to the user
    /// </summary>
    [Required]
    public string DismissAlertsUrl { get; set; }

    /// <summary>
    /// Required, but NavHeader passes a path relative to the app root, such as "/" followed by the
    /// graph path.
    /// </summary>
    [Required]
    public string ViewAllAlertsUrl { get; set; }

    /// <summary>
    /// The teaching bubble texts are optional; NavHeader always supplies both.
    /// </summary>
    public string TeachingBubbleText { get; set; }

    public string TeachingBubbleTitle { get; set; }

    /// <summary>
    /// Categories this panel leaves out; the names must match the category values in the URL
    /// filters.
    /// </summary>
    public string[] ExcludedCategories { get; set; }

    /// <summary>
    /// A single category shown by this panel. NavHeader sets either this or ExcludedCategories,
    /// never both.
    /// </summary>
    public string Category { get; set; }

    public string Icon { get; set; }
    /// <summary>
    /// Null means unset. NavHeader sets it to true only for the risk assessment panel.
    /// </summary>
    public bool? HideDismissAll { get; set; }
}
