/*
 * Keeps virtual "va_" attributes of applications in step with their native Graph attributes around
 * get and modify requests. Before an update that sets va_requiredResourceAccess on an application,
 * the virtual values are turned into native ones through the shared application service. Before a
 * get, selecting a virtual attribute also selects the native attribute it comes from. After the
 * get, the same service fills in the virtual attributes on the returned item.
 */
using Cyverex.ServiceManager.Extensions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Office365.Policies;

internal sealed class AppRegistrationPolicy : Policy.Contracts.Policy
{
    private readonly IEdmEntityType applicationType;
    private readonly IApplicationVaService appVaService;

    public AppRegistrationPolicy(ILog logger, ISchema schema, IApplicationVaService appVaService) : base(
        logger, PolicyType.EntryPoint, BuiltinPolicyId.AppRegistration)
    {
        this.appVaService = appVaService;
        // Resolved once at construction; PreModifyAsync compares request types against it.
        applicationType = schema.GetEntityType("microsoft.graph.application");
    }

    public override async Task PreModifyAsync(ModifyRequest request)
    {
        // The type check also accepts types derived from the application type; any other entity
        // passes through untouched.
        if (request.EntityType.IsEqualOrDerivedFrom(applicationType) == false)
            return;

        // Generate new requiredResourceAccess.
        if (request is not UpdateEntityRequest update ||
            update.Item.IsValueSet("va_requiredResourceAccess") == false)
            return;

        // Builds the native attributes described by the virtual ones of the submitted item before
        // the change is applied.
        await appVaService.PrepareNativeFromVirtualAttributesAsync(update.Item, update.EntityId,
            request.Path.GetTenantId());
    }

    public override Task PreGetAsync(GetObjectRequest request)
    {
        // The native source must be fetched too, or PostGetAsync would have nothing to derive the
        // virtual value from.
        if (request.Attributes.IsSelected("va_requiredResourceAccess"))
            request.Attributes.AddSelected("requiredResourceAccess");

        if (request.Attributes.IsSelectedAnyOf("va_oauth2PermissionScopes", "va_knownClientApplications",
                "va_preAuthorizedApplications"))
            request.Attributes.AddSelected("api");

        return Task.CompletedTask;
    }

    public override async Task PostGetAsync(GetObjectRequest request)
    {
        // Populate va_requiredResourceAccess.
        var page = request.GetResponse()?.Item is GraphObject item ? new[] { item } : Array.Empty<GraphObject>();

        var tenantId = request.Path.GetTenantId();
        await appVaService.PopulateVirtualAttributesBulkAsync(page, tenantId);
    }
}
