/*
 * A pre-type policy that holds the consent service and the managedTenant entity type. The type is
 * looked up once from the schema when the policy is constructed.
 */
using log4net;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Office365.Policies;

internal sealed class TenantConsentPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
{
  private readonly IEdmEntityType tenantType;
  private readonly IConsentService consentService;

  public TenantConsentPolicy(
    ILog logger,
    Cyverex.ServiceManager.Schema.Contracts.ISchema schema,
    IConsentService consentService)
    : base(logger, PolicyType.Pre, BuiltinPolicyId.TenantConsent)
  {
    this.consentService = consentService;
    tenantType = schema.GetEntityType("cyverex.graph.managedTenant");
  }

  public override Task PostCreateAsync(CreateRequest request)
  {
    // Completes at once without reading or changing the request.
    return Task.CompletedTask;
  }
}
