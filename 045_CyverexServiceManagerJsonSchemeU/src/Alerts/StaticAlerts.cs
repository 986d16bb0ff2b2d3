using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.UserControls.Alerts;

/// <summary>
/// This control displays the list of static alerts. Static alerts are some system level messages like "Your License Would Expired Soon - Please Update".
/// The difference between static and new alerts, static alert can not be dismissed.
/// </summary>
public class StaticAlerts : UserControl
{
    /// <summary>
    /// Get/Post endpoint. 
    /// Alerts list will be retrieve by calling this endpoint every 8-20 seconds
    /// </summary>
    [Required]
    public string AlertsUrl { get; set; }
    
    /// <summary>
    /// Post endpoint to dismiss the static alerts list
    /// </summary>
    public string DismissAlertsUrl { get; set; }
}
