namespace Cyverex.PolicyManager.Groups
{
    /// <summary>The outcome of one restricted group audit entry.</summary>
    internal enum RgAuditItemStatus
    {
        Success,
        Failure,
        Error,
        Violation
    }
}
