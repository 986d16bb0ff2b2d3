namespace Cyverex.ServiceManager.Audit.Contracts
{
    /// <summary>
    /// The audit log a collector reads; the collector factory picks the collector by it.
    /// </summary>
    public enum auditLogType
    {
        azure,
        windows,
        unified,
        exchange
    }
}
