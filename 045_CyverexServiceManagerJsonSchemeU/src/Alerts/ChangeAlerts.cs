/*
 * Describes an alerts user control with a title and URLs for alert status, new alerts and
 * dismissal, each marked required for DataAnnotations validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.UserControls.Alerts
{
    public class ChangeAlerts : UserControl
    {
        [Required]
        public string Title { get; set; }

        [Required]
        public string NewAlertsStatusUrl { get; set; }

        [Required]
        public string NewAlertsUrl { get; set; }

        [Required]
        public string DismissAlertsUrl { get; set; }

        /// <summary>
        /// Both teaching bubble texts lack Required, so they may be left null.
        /// </summary>
        public string TeachingBubbleText { get; set; }

        public string TeachingBubbleTitle { get; set; }
    }
}
