namespace MsGpo.AuditPolicy.SnapIn
{
    /// <summary>
    /// Audit state of one setting within a category.
    /// </summary>
    public enum AuditSettings
    {
        /// <summary>
        /// The category is audited, but no audit will happen for this setting
        /// (both the success and failure radio buttons are off)
        /// </summary>
        NoAudit,
        /// <summary>
        /// The category is audited, and the setting is to audit only successful events
        /// </summary>
        Success,
        /// <summary>
        /// The category is audited, and the setting is to audit only failed events
        /// </summary>
        Failure,
        /// <summary>
        /// The category is audited, and this setting is to audit both successes and failures
        /// </summary>
        SuccessAndFailure,
        /// <summary>
        /// The category is not audited (i.e. the "Configure
        /// the following audit events" checkbox is not checked)
        /// </summary>
        NotConfigured
    }
}
