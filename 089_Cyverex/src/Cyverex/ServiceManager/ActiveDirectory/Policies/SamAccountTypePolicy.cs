/*
 * Exposes the directory's sAMAccountType value as a typed va_samAccountType property on Active
 * Directory reads. The pre-get and pre-search hooks add the raw sAMAccountType attribute to an
 * explicit attribute selection so the directory returns it. The post-get hook then reads that raw
 * value and converts it into the samAccountType enum on the returned entity.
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
    /// Adds a mapped va_samAccountType property.
    /// </summary>
    internal sealed class SamAccountTypePolicy : Policy.Contracts.Policy
    {
        private readonly IRequestService requestService;
        private readonly ISchema schema;

        public SamAccountTypePolicy(
            ILog logger,
            ISchema schema,
            IRequestService requestService)
            : base(logger, PolicyType.PostProcessing, BuiltinPolicyId.SamAccountType)
        {
            this.schema = schema;
            this.requestService = requestService;
        }

        public override Task PreGetAsync(GetObjectRequest request)
        {
            PrepareRequest(request);
            return Task.CompletedTask;
        }

        public override Task PreSearchAsync(SearchRequest request)
        {
            PrepareRequest(request);
            return Task.CompletedTask;
        }

        private void PrepareRequest(ReadRequest request)
        {
            // sAMAccountType is added only when the mapped property counts as selected or default
            // and at least one attribute is explicitly selected. An empty selection is left as it
            // is.
            if (request.Path.IsActiveDirectory() &&
                request.Attributes.IsSelectedOrDefault("va_samAccountType") &&
                request.Attributes.Selected.Any())
            {
                request.Attributes.AddSelected("sAMAccountType");
            }
        }

        public override Task PostGetAsync(GetObjectRequest request)
        {
            if (request.Path.IsActiveDirectory())
            {
                var entity = request.GetResponse().Item;

                // Entities that came back without sAMAccountType get no va_samAccountType at all,
                // instead of a null or fallback value.
                if (entity.IsValueSet("sAMAccountType"))
                {
                    var v = entity.Get("sAMAccountType");
                    // -1 is the fallback passed to CastOrDefault, and the result is cast straight
                    // to the nullable enum. So a value that yields the fallback shows up as
                    // samAccountType -1 rather than as null.
                    entity.Set("va_samAccountType", (samAccountType?)v.CastOrDefault<int>(-1), false);
                }
            }

            return Task.CompletedTask;
        }
    }
}
