/*
 * Exposes a POST action at automationRules/{key}/execute that finds one automation rule and runs
 * it through the rule provider, returning the provider's result in 200 OK. The listing,
 * single-get, create and delete actions come from BaseRuleController and use the same injected
 * provider. The rule is found the same way as in the base Get(key): a key that parses as a GUID
 * goes to GetById, and any other key goes to GetByName.
 */
using System;
using System.Linq;
using System.Web.Http;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Graph.Contracts;
using Cyverex.Api.Graph.Contracts.Exceptions;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Graph.Common.Diagnostics;
using Microsoft.AspNet.OData.Routing;

namespace Cyverex.Api.OData.Admin.Controllers
{
    [ODataRoutePrefix("automationRules")]
    public sealed class AutomationRulesController : BaseRuleController<automationRule, IAutomationRuleProvider>
    {
        public AutomationRulesController(IAutomationRuleProvider provider)
            : base(provider)
        {
        }

        [HttpPost]
        [ODataRoute("{key}/execute")]
        public IHttpActionResult Execute(string key)
        {
            Log.TraceInformation("[Execute]<<");
            // Runs before any lookup, so a request that fails the parameter check never reaches
            // the provider.
            EnsureParametersAreValid();

            automationRule ruleToRun;
            if (!Guid.TryParse(key, out var id))
            {
                var dbObject = this.provider.GetByName(AuthInfo, key, ExtractAdditionalRequestQueryOptions.Get(this.Request));
                // A name can match several rules. With two or more matches the key is ambiguous,
                // so the request fails instead of running the first match.
                if (dbObject.Count() > 1)
                    throw new MultipleObjectsFoundException(key);

                ruleToRun = dbObject.FirstOrDefault();
            }
            else
            {
                ruleToRun = this.provider.GetById(AuthInfo, key, ExtractAdditionalRequestQueryOptions.Get(this.Request));
            }
            
            if (ruleToRun == null)
                throw new ObjectNotFoundException(key);
            // The rule runs by its resolved Id, so a name key is first turned into the GUID of its
            // single match.
            var result = ((IAutomationRuleProvider)this.provider).RunRule(AuthInfo, ruleToRun.Id.ToString());
            Log.TraceInformation("[Execute]>>");
            return Ok(result);
        }
    }
}
