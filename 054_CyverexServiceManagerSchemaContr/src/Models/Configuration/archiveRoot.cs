using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Security;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Root object for archiving application.
/// </summary>
public class archiveRoot : singletonEntity
{
    /// <summary>
    /// Gets or sets alert.
    /// </summary>
    public alert[] alerts { get; set; }

    /// <summary>
    /// Gets or sets audit log.
    /// </summary>
    public auditLogEvent[] auditLog { get; set; }

    /// <summary>
    /// Gets or sets change log.
    /// </summary>
    public historyRecord[] changeRecords { get; set; }
}
