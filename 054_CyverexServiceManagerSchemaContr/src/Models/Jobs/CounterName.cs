/*
 * Gathers the display texts of job statistics counters as public static string fields, so code
 * that names a counter can refer to one shared field instead of repeating the text.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    public static class CounterName
    {
        public static string TotalItemCount = "Total Items";
        public static string CreatedItemCount = "Created Items";
        public static string UpdatedItemCount = "Updated Items";
        public static string RecordCount = "Change Records";
        public static string OverallElapsed = "Overall Elapsed Time";
        public static string SavingElapsed = "Data Save Elapsed Time";
        public static string ReadingElapsed = "Data Read Elapsed Time";
        public static string RestoredItems = "Restored";
        public static string Undeleted = "Undeleted";
        public static string Deleted = "Deleted";
        public static string Created = "Created";
        public static string Updated = "Updated";
        public static string Failed = "Failed";
        public static string Skipped = "Skipped";
        public static string PartiallyRestoredItems = "Partially Restored";
        /// <summary>
        /// FailedRestoreItems holds the same text as Failed above, so a counter stored under either
        /// field carries the label "Failed" and the two cannot be told apart by that text.
        /// </summary>
        public static string FailedRestoreItems = "Failed";
        public static string UpdatedRecords = "Updated Records";
        public static string ProcessedRecords = "Processed Records";
        public static string IndexesRebuilt = "Indexes Rebuilt";
        public static string IndexesReorganized = "Indexes Reorganized";
        /// <summary>
        /// SpaceDeallocated's text is just "Deallocated", with no mention of space.
        /// </summary>
        public static string SpaceDeallocated = "Deallocated";
        public static string DetectedItemCount = "Detected Items";
    }
}
