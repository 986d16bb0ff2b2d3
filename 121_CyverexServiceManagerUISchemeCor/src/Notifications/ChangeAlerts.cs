/*
 * Configures an alerts component with a title and three URLs that validation requires, plus an
 * optional teaching bubble text and title.
 */
using System.ComponentModel.DataAnnotations;
namespace Cyverex.ServiceManager.UIScheme.Core.Notifications
{
    public class ChangeAlerts : UIComponent
    {
        /// <summary>
        /// Required rejects null, empty and whitespace-only strings by default.
        /// </summary>
        [Required]
        public string Title { get; set; }

        [Required]
        public string NewAlertsStatusUrl { get; set; }

        [Required]
        public string NewAlertsUrl { get; set; }

        [Required]
        public string DismissAlertsUrl { get; set; }

        public string TeachingBubbleText { get; set; }

        public string TeachingBubbleTitle { get; set; }
    }
}
