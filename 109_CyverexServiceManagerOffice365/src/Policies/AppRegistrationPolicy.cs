/*
 * Hooks into modify requests for objects whose type derives from the Graph application entity
 * type, and into get requests, handing virtual attribute work to an application service. Before a
 * modify, a supplied va_requiredResourceAccess value is sent to the service for creation under the
 * request's tenant. Before a get, selected virtual attributes pull in their underlying attributes,
 * and after the get the service fills in the virtual values.
 */
using Cyverex.ServiceManager.Extensions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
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
        // Resolved once here so PreModifyAsync can skip objects of other types.
        applicationType = schema.GetEntityType("microsoft.graph.application");
    }

    public override async Task PreModifyAsync(ModifyRequest request)
    {
        if (request.Object.Key.Type.IsDerivedFrom(applicationType) == false)
            return;

        // Generate new requiredResourceAccess.
        if (request.Object.TryGet("va_requiredResourceAccess",
                out var requiredResourceAccessObject) == false)
            return;

        // The single value goes in a one-element array because the service method takes a bulk
        // collection.
        await appVaService.CreateRequiredResourceAccessBulkAsync(new[] { requiredResourceAccessObject },
            request.Tenant.Id);
    }

    public override Task PreGetAsync(GetObjectRequest request)
    {
        if (request.Attributes.IsSelected("va_requiredResourceAccess"))
            request.Attributes.AddSelected("requiredResourceAccess");

        // Any of these three virtual attributes requires the api attribute to be fetched.
        if (request.Attributes.IsSelectedAnyOf("va_oauth2PermissionScopes", "va_knownClientApplications",
                "va_preAuthorizedApplications"))
            request.Attributes.AddSelected("api");

        return Task.CompletedTask;
    }

    public override async Task PostGetAsync(GetObjectRequest request)
    {
        // Populate va_requiredResourceAccess.
        var page = request.Object.AsEnumerable();

        var tenantId = request.Tenant.Id;
        // Population uses the tenant of the request.
        await appVaService.PopulateVirtualAttributesBulkAsync(page, tenantId);
    }
}
