/*
 * System policy that asks the retention alert service to recheck the alert after an archive
 * database entity is created or modified. Requests for any other entity type leave the alert
 * untouched.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Retention.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.Retention.Policies;

public sealed class RetentionAlertPolicy : Policy.Contracts.Policy
{
    public RetentionAlertPolicy(log4net.ILog logger, ISchema schema, IRetentionAlertService retentionAlertService) : base(logger, PolicyType.System, BuiltinPolicyId.RetentionAlert)
    {
        this.schema = schema;
        this.retentionAlertService = retentionAlertService;

        // Resolved once at construction. IsArchiveDatabaseRequest compares each request's entity
        // type against this object with ==, which is a reference comparison for an interface type.
        archiveDatabaseType = schema.GetEntityType("cyverex.graph.archiveDatabase");
    }

    public override async Task PostCreateAsync(CreateRequest request)
    {
        if (IsArchiveDatabaseRequest(request))
        {
            await retentionAlertService.OnChangeArchiveDatabaseAsync();
        }
    }

    /// <summary>
    /// Modify is handled the same way as create, since either one can leave an attached archive
    /// database in place and so let the alert be dismissed.
    /// </summary>
    public override async Task PostModifyAsync(ModifyRequest request)
    {
        if (IsArchiveDatabaseRequest(request))
        {
            await retentionAlertService.OnChangeArchiveDatabaseAsync();
        }
    }

    private bool IsArchiveDatabaseRequest(Request request)
    {
        return request.EntityType == archiveDatabaseType;
    }

    private readonly ISchema schema;
    private readonly Microsoft.OData.Edm.IEdmEntityType archiveDatabaseType;
    private readonly IRetentionAlertService retentionAlertService;
}
