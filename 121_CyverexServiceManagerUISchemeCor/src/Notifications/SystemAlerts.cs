/*
 * Has the same members and validation rules as ChangeAlerts: a required title and three required
 * URLs, plus an optional teaching bubble text and title.
 */
using System.ComponentModel.DataAnnotations;
namespace Cyverex.ServiceManager.UIScheme.Core.Notifications
{
    public class SystemAlerts : UIComponent
    {
        /// <summary>
        /// Unset or blank strings fail validation, because Required disallows empty strings by
        /// default.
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
