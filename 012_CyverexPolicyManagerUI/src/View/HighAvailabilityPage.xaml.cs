/*
 * Describes one publisher or subscriber row for display, deriving its label, formatted local sync
 * time and warning styling. A row warns when its last sync is older than the shared hour
 * threshold, which turns its font bold, its brush red and adds a tooltip.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Cyverex.PolicyManagerUI.View
{
    public class HighAvailabilitySubscriberInfo
    {
        public string InstanceId { get; set; }
        public string Name { get; set; }
        public bool IsPublisher { get; set; }
        public string LastSyncTime { get; set; }
        public DateTime? SyncAtDate { get; set; }
        public string Type => IsPublisher ? "Publisher" : "Subscriber";

        public string SyncAtDateStr 
        {
            // An absent sync date shows as an empty string rather than a formatted value.
            get => SyncAtDate.HasValue ? SyncAtDate.Value.ToLocalTime().ToString(System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
        } 

        public System.Windows.FontWeight SyncDateFont => NeedWarn() ? FontWeights.Bold : FontWeights.Normal;

        private bool NeedWarn()
        {
            // A missing date never warns; with a threshold of 2 hours at 14:00, a sync at 11:30
            // warns.
            if (SyncAtDate.HasValue && SyncAtDate.Value.ToLocalTime() < DateTime.Now.AddHours(-1 * Dialogs.SelectService.ServiceInfoRecordWraper.WarnHours))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Null yields no tooltip for rows within the threshold.
        /// </summary>
        public string Tooltip => NeedWarn() ? string.Format(Properties.Resources.HA_SyncDate_TooLong, SyncAtDateStr) : null;
        public Brush ColorStatus => NeedWarn() ? Brushes.Red : Brushes.Black;
    }
}
