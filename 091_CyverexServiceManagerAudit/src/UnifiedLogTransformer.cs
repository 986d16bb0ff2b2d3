/*
 * Converts unified audit records into audit log events, either by passing each record to a
 * per-record-type transformer or by building one generic event. The public constructor fills the
 * per-type map from a factory, while the protected constructor used by subclasses leaves the map
 * empty. CreateGenericEventAsync maps the common fields and resolves the initiator through the
 * identity lookup. Subclasses take that base event and retarget it. Conversion failures are logged
 * as warnings rather than thrown.
 */
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Unified;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System.Security.Principal;

namespace Cyverex.ServiceManager.Audit;

public class UnifiedLogTransformer : IDefaultUnifiedTransformer, IUnifiedLogTransformer
{
    private readonly IAuditIdentityLookup identityLookup;
    /// <summary>
    /// Maps each record type to its transformer. Only the public constructor fills it, and it keeps
    /// the first instance registered for each type.
    /// </summary>
    private readonly Dictionary<AuditLogRecordType, IUnifiedLogTransformer> transformers = new Dictionary<AuditLogRecordType, IUnifiedLogTransformer>();
    protected readonly ILog logger;

    public UnifiedLogTransformer(IAuditIdentityLookup identityLookup, IFactory<IUnifiedLogTransformer> transformerFactory, ILog logger)
        :this(identityLookup,  logger)
    {
        foreach(var item in Enum.GetValues<AuditLogRecordType>())
        {
            // Transformers are requested by the enum member's name. A null factory or a null
            // instance leaves that record type to the generic path.
            var instance = transformerFactory?.GetInstance(item.ToString());
            if (instance != null)
            {
                transformers.TryAdd(item, instance);
            }
        }
    }

    protected UnifiedLogTransformer(IAuditIdentityLookup identityLookup, ILog logger)
    {
        this.identityLookup = identityLookup;
        this.logger = logger;
    }

    public virtual async Task<IEnumerable<auditLogEvent>> ConvertEventsAsync(UnifiedLogEvent nativeEvent)
    {
        // If the specialised transformer throws, the record still gets a generic event. An empty
        // sequence is returned only when the generic conversion also fails.
        transformers.TryGetValue(nativeEvent.RecordType, out var transformer);
        if(transformer != null)
        {
            try
            {
                return await transformer.ConvertEventsAsync(nativeEvent);
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Failed to convert event {nativeEvent}: {ex.Message}");
            }
        }

        try
        {
            var result = await this.CreateGenericEventAsync(nativeEvent);
            return new[] { result };
        }
        catch (Exception ex)
        {
            this.logger.Warn($"Failed to convert event {nativeEvent}: {ex.Message}");
        }

        return Array.Empty<auditLogEvent>();
    }

    protected async Task<auditLogEvent> CreateGenericEventAsync(UnifiedLogEvent nativeEvent)
    {
        var result = new auditLogEvent();
        result.activityDateTime = nativeEvent.CreationTime;
        result.activityDisplayName = nativeEvent.Operation;
        result.operation = nativeEvent.Operation;
        result.recordType = (int)nativeEvent.RecordType;
        result.initiatorId = nativeEvent.UserKey;
        result.initiatorName = nativeEvent.UserId;
        // The "N" format writes the organisation GUID as 32 hex digits without hyphens. The same
        // value becomes the source id passed to the identity lookups.
        result.managedSystemId = nativeEvent.OrganizationId.ToString("N");
        result.sourceId    = result.managedSystemId;
        UserType userType = nativeEvent.UserType;
        result.additionalDetails = new[]
        {
            new keyValuePair() { name = "UserType",value= userType.ToString() }
        };

        // Stays Guid.Empty when UserId is null or not a GUID. That skips the user lookup and
        // removes the object id from the candidates for principals.
        Guid initiatorOid = Guid.Empty;
        if (result.initiatorName != null)
        {
            Guid.TryParse(result.initiatorName, out initiatorOid);
        }

        if (userType is UserType.Application or UserType.ServicePrincipal)
        {
            result.initiatorType = "microsoft.graph.servicePrincipal";
            //handle Service principles
            var entry = await this.identityLookup.GetPrincipalAsync(result.sourceId, new[] { result.initiatorId, initiatorOid == Guid.Empty ? null : initiatorOid.ToString() });
            // A found principal replaces the initiator id, and also the name when it has a display
            // name. Otherwise UserKey and UserId stay as recorded.
            if (entry != null)
            {
                result.initiatorId = entry.GetId();
                result.initiatorName = entry.GetDisplayName() ?? result.initiatorName;
            }
        }
        else
        {
            result.initiatorType = "microsoft.graph.user";
            if (initiatorOid != Guid.Empty)
            {
                var entry = await this.identityLookup.ReadUserByIdAsync(initiatorOid, result.sourceId);
                if (entry != null)
                {
                    // The name comes from the principal name, then the display name, then the
                    // object name, while the initiator id stays UserKey.
                    result.initiatorName = entry.Get<string>("userPrincipalName") ?? entry.Get<string>("displayName") ?? entry.GetObjectName();
                }
            }
        }

        result.workload = nativeEvent.Workload;
        result.targetId = nativeEvent.ObjectId;
        result.sourceName = nativeEvent.Workload;
        result.originalId = nativeEvent.Id;
        // Change type starts as none. Subclasses such as TeamsTransformer overwrite it along with
        // the target fields.
        result.changeType = objectChangeType.none;
        return result;
    }
}
