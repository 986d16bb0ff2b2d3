/*
 * Exposes policy rules of the User type through an OData "rules" route. The routes list them,
 * fetch one by key, or start one running. Each action gets the full rule list from the shared
 * CommunicationManager using the caller's AuthInfo, keeps only User rules in memory, and maps them
 * to Rule models that carry only an id and a name. Key lookups must match exactly one rule.
 * Otherwise they throw ObjectNotFoundException or MultipleObjectsFoundException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Results;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.AttrPolicyHelper;
using Cyverex.PolicyManager.Common.Proxies;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Cyverex.Api.Graph.Communication;
using Cyverex.Api.Graph.Contracts.Exceptions;
using Cyverex.Api.Graph.Contracts.Filters;
using Cyverex.Api.Graph.Contracts.Controllers;
using Cyverex.Api.Graph.Model;
using ODataQueryOptions = Microsoft.AspNet.OData.Query.ODataQueryOptions;

namespace Cyverex.Api.Graph.Controllers
{
    [Authorize]
    [GraphApiExceptionFilter]
    [ODataRoutePrefix("rules")]
    public sealed class RulesController : GraphApiController
    {
        [HttpGet]
        public IHttpActionResult Get()
        {
            var communication = CommunicationManager.GetCommunicationManager();
            var allRules = communication.ListRules(AuthInfo);
            var policies = EnumUserRules(allRules);

            return Ok(policies.Select(t => new Rule
            {
                Id = t.RuleId.ToString(),
                Name = t.Name
            }));
        }

        /// <summary>
        /// Returns the single match wrapped in a list, not as a single object.
        /// </summary>
        [HttpGet]
        [ODataRoute("({key})")]
        public IHttpActionResult Get([FromODataUri] string key)
        {
            var communication = CommunicationManager.GetCommunicationManager();
            var allRules = communication.ListRules(AuthInfo);
            var rules = FindRules(EnumUserRules(allRules), key);

            if (rules.Count == 0)
                throw new ObjectNotFoundException(key);

            if (rules.Count > 1)
                throw new MultipleObjectsFoundException(key);

            return Ok(rules.Select(t => new Rule
            {
                Id = t.RuleId.ToString(),
                Name = t.Name
            }).ToList());
        }

        /// <summary>
        /// Starts the matched rule with the Asynchronous flag and returns 200 without a body; the
        /// result of RunRule is discarded.
        /// </summary>
        [HttpPost]
        [HttpPatch]
        [ODataRoute("({key})")]
        public IHttpActionResult Post([FromODataUri] string key)
        {
            var communication = CommunicationManager.GetCommunicationManager();
            var allRules = communication.ListRules(AuthInfo);
            var rules = FindRules(EnumUserRules(allRules), key);

            if (rules.Count == 0)
                throw new ObjectNotFoundException(key);

            if (rules.Count > 1)
                throw new MultipleObjectsFoundException(key);

            communication.RunRule(AuthInfo, rules[0].RuleId, new RuleExecutionContext() { Flags = ExecutionFlagsEnum.Asynchronous });

            return Ok();
        }

        #region Helpers

        /// <summary>
        /// A key that parses as a GUID matches only by RuleId, so a rule whose name looks like a
        /// GUID cannot be found by name. Otherwise the name match ignores case: "nightly cleanup"
        /// finds a rule named "Nightly Cleanup", and two rules with that name give a count of 2.
        /// </summary>
        private List<PolicyRule> FindRules(IEnumerable<PolicyRule> allRules, string key)
        {
            Guid id;
            return Guid.TryParse(key, out id) ? allRules.Where(x => x.RuleId == id).ToList() : allRules.Where(x => string.Equals(x.Name, key, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private IEnumerable<PolicyRule> EnumUserRules(IEnumerable<PolicyRule> allRules)
        {
            // Filtering is lazy and runs when FindRules or Select enumerates the result.
            return allRules.Where(t => t.Type == RuleTypeHandleEnum.User);
        }

        #endregion
    }
}
