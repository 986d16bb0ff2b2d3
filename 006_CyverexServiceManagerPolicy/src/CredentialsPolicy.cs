/*
 * Handles connection credential entities and their derived types, resolving the entity type once
 * by name at construction. Before a get or search, if the caller selected specific attributes that
 * include errors, messages is added to the selection. After a get with errors selected, the item's
 * errors property is filled from GetCredentialsErrors.
 */
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Policy
{
    internal sealed class CredentialsPolicy : Contracts.Policy
    {
        private readonly IEdmEntityType credType;

        public CredentialsPolicy(ILog logger, ISchema schema) : base(logger, PolicyType.Builtin, BuiltinPolicyId.Credentials)
        {
            credType = schema.GetEntityType("cyverex.graph.connectionCredential");
        }

        public override Task PreGetAsync(GetObjectRequest request)
        {
            // IsEqualOrDerivedFrom makes subtypes of the credential type take the same path.
            if (request.EntityType.IsEqualOrDerivedFrom(credType))
            {
                PrepareCredentialsRequest(request.Attributes);
            }

            return Task.CompletedTask;
        }

        public override Task PreSearchAsync(SearchRequest request)
        {
            if (request.EntityType.IsEqualOrDerivedFrom(credType))
            {
                PrepareCredentialsRequest(request.Attributes);
            }

            return Task.CompletedTask;
        }

        public override Task PostGetAsync(GetObjectRequest request)
        {
            // The work is skipped unless errors is selected or selected by default.
            if (request.EntityType.IsEqualOrDerivedFrom(credType) && request.Attributes.IsSelectedOrDefault("errors"))
            {
                var entity = request.GetResponse()?.Item;

                var credentialsErrors = entity?.GetCredentialsErrors();

                // Only a non-empty result is written; otherwise any existing errors value stays.
                if (credentialsErrors != null && credentialsErrors.Any())
                {
                    entity?.Set("errors", credentialsErrors);
                }
            }

            return Task.CompletedTask;
        }

        private void PrepareCredentialsRequest(IQueryAttributes attrs)
        {
            // get errors embedded property expanded
            // messages required for properly errors resulting
            if (attrs.IsAnySelected)
            {
                if (attrs.IsSelectedOrDefault("errors"))
                {
                    attrs.AddSelected("messages");
                }
            }
        }
    }
}
