using System;

namespace Cyverex.PolicyManager.Model
{
    /// <summary>
    /// A service adoption counter.
    /// </summary>
    public class SaCounterInfo
    {
        /* Human counts. */
        // A total human population count.
        public long? Total { get; set; }

        // When these counters were collected.
        public DateTime? CollectedAt { get; set; }

        // Exchange human population count.
        public long? ExchTotal { get; set; }

        // Exchange active human count.
        public long? ExchActive { get; set; }

        // Skype human population count.
        public long? SkypeTotal { get; set; }

        // Skype active human count.
        public long? SkypeActive { get; set; }

        // OneDrive human population count.
        public long? OneDriveTotal { get; set; }

        // OneDrive active human count.
        public long? OneDriveActive { get; set; }

        // SharePoint human population count.
        public long? SpTotal { get; set; }

        // SharePoint active human count.
        public long? SpActive { get; set; }

        // Yammer human population count.
        public long? YammerTotal { get; set; }

        // Yammer active human count.
        public long? YammerActive { get; set; }

        // Teams human population count.
        public long? TeamsTotal { get; set; }

        // Teams active human count.
        public long? TeamsActive { get; set; }

        // When the user activity counters were collected. 
        public DateTime? UsageCollectedAt { get; set; }

        // Activated.
        public long? Activated { get; set; }

        // Not Activated.
        public long? NotActivated { get; set; }

        // When the activations were collected.
        public DateTime? ActivationsCollectedAt { get; set; }
    }
}
