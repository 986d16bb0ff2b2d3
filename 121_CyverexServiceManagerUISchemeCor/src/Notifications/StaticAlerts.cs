/*
 * Holds an alerts URL that validation requires and an optional dismiss URL.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Notifications
{
    public class StaticAlerts : UIComponent
    {
        [Required]
        public string AlertsUrl { get; set; }

        public string DismissAlertsUrl { get; set; }
    }
}
