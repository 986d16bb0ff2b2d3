/*
 * Both hooks act only on the exact schema domain type and return at once for any other type.
 * Problems are reported as warnings tied to the object's last backed-up state rather than stopping
 * the restore.
 */
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup;

/// <summary>
/// Domain is processed before object is persisted. This handler warns when authenticationType is set without FederationConfiguration and removes
/// authenticationType from entity update. It also prevents setting isDefault property to false which is impossible to execute.
/// </summary>
public class AzureDomainPropHandler : IRestoreHandler
{
    private readonly ILog logger;
    private readonly IDisplayTypes displayTypes;
    private readonly IEdmEntityType domainType;

    public AzureDomainPropHandler(ISchema schema, IDisplayTypes displayTypes, ILog logger)
    {
        this.logger = logger;
        this.displayTypes = displayTypes;
        this.domainType = schema.GetEntityType("microsoft.graph.domain");
    }

    public async Task OnPreUpdateAsync(UpdateTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        if (target.ObjectType != domainType)
        {
            return;
        }

        // authenticationType is removed whenever it is Federated, whether or not a federation
        // configuration comes with it. The warning is raised only when that configuration is not
        // among the changed properties.
        if (IsFederatedType(entityUpdate))
        {
            if (!IsFedConfigSet(entityUpdate))
            {
                await context.ReportWarningAsync(new RestoreReportItem(target.LastState, false),
                    Messages.Restore_AuthTypeIgnored.SafeFormat(new object[] {
                        displayTypes.GetPropertyDisplayName("microsoft.graph.domain", "authenticationType"),
                        displayTypes.GetPropertyDisplayName("microsoft.graph.domain", "va_federationConfiguration")})
                );
            }

            entityUpdate.RemoveValue("authenticationType");
        }

        // The pattern matches only a boolean value; a null or non-boolean isDefault is left as it
        // is, and true is also kept.
        if (entityUpdate.GetValue("isDefault") is bool isDefault)
        {
            var primaryValue = (bool)isDefault;
            if (!primaryValue)
            {
                entityUpdate.IgnoreValue("isDefault");
            }
        }

    }

    public async Task OnPreCreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        if (target.ObjectType != domainType)
        {
            return;
        }

        // Either a changed federation configuration or a Federated authenticationType is enough to
        // warn and strip both values.
        if (IsFedConfigSet(entityUpdate) || IsFederatedType(entityUpdate))
        {
            await context.ReportWarningAsync(new RestoreReportItem(target.LastState, false),
                Messages.Restore_FederatedDomainCreationNotSupported.SafeFormat(target.LastState.GetObjectName()));

            entityUpdate.RemoveValue("va_federationConfiguration");
            entityUpdate.RemoveValue("authenticationType");
        }
    }

    /// <summary>
    /// Reads authenticationType from the update itself rather than from the live object.
    /// </summary>
    private static bool IsFederatedType(EntityUpdate entityUpdate) => entityUpdate.GetValue<string>("authenticationType").Is("Federated");

    /// <summary>
    /// Checks only the changed properties, not the live object.
    /// </summary>
    private static bool IsFedConfigSet(EntityUpdate entityUpdate) => entityUpdate.ChangedProps.IsValueSet("va_federationConfiguration");
}
