/*
 * Event-triggered policy registered under the DeleteCredentials built-in id. Its constructor
 * resolves the connectionCredential entity type from the schema and keeps it, together with the
 * request service, for the policy's use.
 */
using System.Security.Principal;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.AspNetCore.Http;

namespace Cyverex.ServiceManager.Configuration.Policies;

internal sealed class DeleteCredentialsPolicy : Policy.Contracts.Policy
{
    private readonly Microsoft.OData.Edm.IEdmEntityType credType;
    private readonly IRequestService requestService;

    public DeleteCredentialsPolicy(ILog logger, ISchema schema, IRequestService requestService)
        : base(logger, PolicyType.OnEvent, BuiltinPolicyId.DeleteCredentials)
    {
        // The credential type is resolved once, when the policy is constructed.
        this.credType = schema.GetEntityType("cyverex.graph.connectionCredential");
        this.requestService = requestService;
    }
}
