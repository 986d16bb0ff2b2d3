namespace Cyverex.PolicyManager.MigrateRules
{
    /// <summary>
    /// One row of the migration report: the source rule, the rule made from it and the outcome.
    /// GetReportHTML selects these properties by name in the PowerShell session.
    /// </summary>
    public class MigrateReportItem
    {
        public string SourceRule { get; set; }
        public string SourceRuleId { get; set; }
        public string Folder { get; set; }
        public string NewRule { get; set; }
        public string NewRuleId { get; set; }
        public string NewRuleSchedule { get; set; }
        public string UsedIn { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
    }
}
