/*
 * Post-processes every Active Directory get response by adding derived properties to its item. The
 * integer trustAttributes bit field is split into one boolean property per trustAttributes enum
 * member. The integer trustDirection and trustType values are written again as typed enum values
 * under va_ names. Only PostGetAsync does any work, and it reads and writes the response item that
 * the provider has already filled.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using log4net;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Constants;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System.Security.Cryptography;
using System.Security.AccessControl;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;

namespace Cyverex.ServiceManager.ActiveDirectory.Policies
{
    /// <summary>
    /// Adds mapped trust attribute, trust direction and trust type properties.
    /// </summary>
    internal sealed class TrustedDomainPolicy : Policy.Contracts.Policy
    {
        private readonly ISchema schema;
        private readonly IRequestService requestService;

        private readonly IEdmEntityType trustedDomainType;

        public TrustedDomainPolicy(
            ILog logger,
            ISchema schema,
            IRequestService requestService)
            : base(logger, PolicyType.PostProcessing, BuiltinPolicyId.TrustedDomainPolicy)
        {
            this.schema = schema;
            this.requestService = requestService;

            this.trustedDomainType = schema.GetEntityType("microsoft.ad.trustedDomain");
        }

        public override Task PreModifyAsync(ModifyRequest request)
        {
            return Task.CompletedTask; 
        }

        public override Task PostGetAsync(GetObjectRequest request)
        {
            if (request.Path.IsActiveDirectory())
            {
                var entity = request.GetResponse().Item;

                // The value is used only when it is boxed as an int. A missing value or any other
                // type leaves the entity without the derived flags.
                var ta = entity.Get("trustAttributes");
                if (ta != null && ta is int attributeBits)
                {
                    // va_withinForest is always written, true or false, once trustAttributes is an
                    // int. For the other members the loop below writes only bits that are set, so
                    // an unset bit leaves no property at all.
                    entity.Set(trustAttributes.va_withinForest.ToString(), (attributeBits & (int)trustAttributes.va_withinForest) != 0, false);

                    // Each enum member's name becomes a property name. A member whose value is 0
                    // never matches, and a member that spans several bits matches when any one of
                    // them is set.
                    foreach (trustAttributes trustAttrib in Enum.GetValues<trustAttributes>())
                    {
                        var isSet = (attributeBits & (int)trustAttrib) != 0;
                        if (isSet)
                            entity.Set(trustAttrib.ToString(), isSet, false);
                    }
                }

                // The original integer properties stay in place; the typed copies go under the va_
                // names.
                MapValue<trustDirection>("trustDirection", "va_trustDirection");
                MapValue<trustType>("trustType", "va_trustType");                

                // Local function declared after its calls, which C# allows, and it captures
                // entity. The (TEnum)(object)i unboxing cast succeeds only when TEnum's underlying
                // type is int; otherwise it throws InvalidCastException.
                void MapValue<TEnum>(string name, string targetName) where TEnum : Enum
                {
                    var v = entity.Get(name);
                    if (v != null && v is int i)
                    {
                        entity.Set(targetName, (TEnum)(object)i, false);
                    }
                }
            }

            return Task.CompletedTask;
        }
    }
}
