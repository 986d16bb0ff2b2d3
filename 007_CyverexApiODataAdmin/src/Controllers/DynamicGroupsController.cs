/*
 * Serves OData read endpoints that walk from a dynamic group to its membership rules and their
 * contents, plus a POST action that runs a group. Each read endpoint loads the group through the
 * base controller's Get(key). Endpoints taking a rule key then find that rule by id and throw
 * ObjectNotFoundException when it is absent. Rule subtypes are told apart with OfType or an
 * as-cast, and the flat-parameter endpoint merges query-command parameters and rule objects into
 * one list, optionally anonymizing values. Execute resolves its key either as a Guid id or as a
 * name matching at most one group, then hands the resolved id to the provider's RunGroup.
 */
using System;
using System.Linq;
using System.Web.Http;

using Microsoft.AspNet.OData.Routing;

using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Graph.Contracts;

using Cyverex.Api.OData.Admin.Contracts.Model;

using Microsoft.AspNet.OData;
using Cyverex.Api.Graph.Contracts.Exceptions;

using System.Collections.Generic;

using Cyverex.Graph.Common.Diagnostics;

namespace Cyverex.Api.OData.Admin.Controllers
{
    [ODataRoutePrefix("dynamicGroups")]
    public sealed class DynamicGroupsController : BaseRuleController<dynamicGroup, IDynamicGroupProvider>
    {
        public DynamicGroupsController(IDynamicGroupProvider provider) : base(provider)
        {
        }

        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        [ODataRoute("({key})/membershipRules")]
        public IQueryable<membershipRule> GetMembershipRules([FromODataUri] string key)
        {
            var dynamicGroup = Get(key);
            // A null rule list becomes an empty queryable, so the response is an empty collection
            // rather than a null result.
            return null == dynamicGroup.MembershipRules ? Enumerable.Empty<membershipRule>().AsQueryable() : dynamicGroup.MembershipRules.AsQueryable();
        }

        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        [ODataRoute("({key})/membershipRules/cyverex.admin.queryMembershipRule")]
        public IQueryable<membershipRule> GetQueryMembershipRules([FromODataUri] string key)
        {
            var dynamicGroup = Get(key);
            // OfType keeps only queryMembershipRule instances and drops every other subtype, while
            // the declared element type stays membershipRule.
            return null == dynamicGroup.MembershipRules ? Enumerable.Empty<membershipRule>().AsQueryable() : dynamicGroup.MembershipRules.OfType<queryMembershipRule>().AsQueryable();
        }

        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        [ODataRoute("({key})/membershipRules/cyverex.admin.objectMembershipRule")]
        public IQueryable<membershipRule> GetObjectMembershipRules([FromODataUri] string key)
        {
            var dynamicGroup = Get(key);
            // Same filtering as the query-rule endpoint, but keeping only objectMembershipRule
            // instances.
            return null == dynamicGroup.MembershipRules ? Enumerable.Empty<membershipRule>().AsQueryable() : dynamicGroup.MembershipRules.OfType<objectMembershipRule>().AsQueryable();
        }

        [HttpGet]
        [EnableQuery]
        [ODataRoute("({key})/membershipRules({ruleKey})")]
        public membershipRule GetMembershipRuleFromDynamicGroup([FromODataUri] string key, [FromODataUri] string ruleKey)
        {
            // Ids match ordinally and ignoring case, so "Rule1" finds "rule1". If the group has no
            // rule list, the null-conditional yields null and the request ends in
            // ObjectNotFoundException.
            var rule = Get(key).MembershipRules?.FirstOrDefault(z => StringComparer.OrdinalIgnoreCase.Equals(z.Id, ruleKey));

            if (null == rule)
            {
                throw new ObjectNotFoundException(ruleKey);
            }
            return rule;
        }


        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        [ODataRoute("({dgKey})/membershipRules({ruleKey})/cyverex.admin.queryMembershipRule/queryCommands")]
        public IQueryable<command> GetQueryCommandsFromMembershipRule([FromODataUri] string dgKey, [FromODataUri] string ruleKey)
        {
            var dynamicGroup = Get(dgKey);
            var rule = dynamicGroup.MembershipRules?.FirstOrDefault(z => StringComparer.OrdinalIgnoreCase.Equals(z.Id, ruleKey));
            if (null == rule)
            {
                throw new ObjectNotFoundException(ruleKey);
            }

            // If the rule is not a queryMembershipRule, or it has no command list, the method
            // returns null rather than an empty sequence.
            var queryMembershipRule = rule as queryMembershipRule;

            return queryMembershipRule?.QueryCommands?.AsQueryable();
        }


        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        [ODataRoute("({dgKey})/membershipRules({ruleKey})/cyverex.admin.objectMembershipRule/objects")]
        public IQueryable<targetObject> GetObjectsFromMembershipRule([FromODataUri] string dgKey, [FromODataUri] string ruleKey)
        {
            var dynamicGroup = Get(dgKey);
            var rule = dynamicGroup.MembershipRules?.FirstOrDefault(z => StringComparer.OrdinalIgnoreCase.Equals(z.Id, ruleKey));
            if (null == rule)
            {
                throw new ObjectNotFoundException(ruleKey);
            }

            // The same as-cast pattern applies here: a rule of another subtype, or one without
            // objects, makes the method return null.
            var objMrule = rule as objectMembershipRule;

            return objMrule?.Objects?.AsQueryable();
        }

        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        [ODataRoute("({dgKey})/membershipRules({ruleKey})/cyverex.admin.flatCommandMembershipRule")]
        public IQueryable<flatCommandParameter> GetFlatCommandParameters([FromODataUri] string dgKey, [FromODataUri] string ruleKey)
        {
            var dynamicGroup = Get(dgKey);
            var extractQueryOptions = ExtractAdditionalRequestQueryOptions.Get(Request);
            // Anonymization applies only when the request carries additional options and their
            // IsAnonymizeData flag is set. Missing options mean values are returned as stored.
            var isAnonymizeData = extractQueryOptions != null && extractQueryOptions.IsAnonymizeData;

            var rule = dynamicGroup.MembershipRules?.FirstOrDefault(z => StringComparer.OrdinalIgnoreCase.Equals(z.Id, ruleKey));
            if (null == rule)
            {
                throw new ObjectNotFoundException(ruleKey);
            }

            var result = new List<flatCommandParameter>();

            // The rule is tested against both subtypes in turn. Whichever cast succeeds
            // contributes rows, and a rule of neither subtype yields an empty list instead of
            // null.
            var queryMembershipRule = rule as queryMembershipRule;
            var queryCommands = queryMembershipRule?.QueryCommands?.AsQueryable();

            if (queryCommands != null)
            {
                foreach (var cmds in queryCommands)
                {
                    var command = cmds.Command;
                    if (cmds.Parameters != null && cmds.Parameters.Any())
                    {
                        foreach (var p in cmds.Parameters)
                        {
                            // Null values become empty strings first, so the anonymizer always
                            // receives a non-null value by ref.
                            var val = p.Value ?? "";
                            // AnonymizeDGOutput may rewrite val in place. A Skip result drops that
                            // parameter from the output altogether.
                            if (isAnonymizeData && Core.Contracts.Misc.AnonymizeData.AnonymizeHelper.AnonymizeDGOutput(p.Name, ref val) == Core.Contracts.Misc.AnonymizeData.AnonymizeAction.Skip) continue;

                            result.Add(new flatCommandParameter()
                            {
                                CommandId = command,
                                Id = p.Name,
                                Val = val,
                            });
                        }
                    }

                    // Common parameters are appended after the command's own parameters and carry
                    // the same CommandId, so both kinds share one flat list.
                    if (cmds.CommonParameters != null && cmds.CommonParameters.Any())
                    {
                        foreach (var p in cmds.CommonParameters)
                        {
                            var val = p.Value ?? "";
                            if (isAnonymizeData && Core.Contracts.Misc.AnonymizeData.AnonymizeHelper.AnonymizeDGOutput(p.Name, ref val) == Core.Contracts.Misc.AnonymizeData.AnonymizeAction.Skip) continue;

                            result.Add(new flatCommandParameter()
                            {
                                CommandId = command,
                                Id = p.Name,
                                Val = val
                            });
                        }

                    }
                }
            }


            var objMrule = rule as objectMembershipRule;
            var objects = objMrule?.Objects?.AsQueryable();
            if (objects != null)
            {
                // Each object adds a placeholder row with CommandId "ObjectID" and blank Id and
                // Val. No object data is copied, so a rule with two objects yields two identical
                // rows.
                foreach (var mObj in objects)
                {
                    result.Add(new flatCommandParameter()
                    {
                        CommandId = "ObjectID",
                        Id = " ",
                        Val = " "
                    });
                }
            }

            return result.AsQueryable();
        }

        [HttpPost]
        [ODataRoute("{key}/execute")]
        public IHttpActionResult Execute(string key)
        {
            Log.TraceInformation("[Execute]<<");

            // Parameter validation runs before any provider lookup.
            EnsureParametersAreValid();

            dynamicGroup entity = null;
            // A key that does not parse as a Guid is treated as a group name.
            if (!Guid.TryParse(key, out var nKey))
            {
                var query = provider.GetByName(AuthInfo, key, ExtractAdditionalRequestQueryOptions.Get(Request));
                // More than one group with that name raises MultipleObjectsFoundException. Zero
                // matches leave entity null, which leads to ObjectNotFoundException below.
                if (query.Count() > 1)
                {
                    throw new MultipleObjectsFoundException(key);
                }

                entity = query.FirstOrDefault();
            }
            else
            {
                entity = provider.GetById(AuthInfo, key, ExtractAdditionalRequestQueryOptions.Get(Request));
            }

            if (null == entity)
            {
                throw new ObjectNotFoundException(key);
            }

            // RunGroup always receives the entity's Id, so a name-based key is first resolved to
            // the group's id.
            var result = provider.RunGroup(AuthInfo, entity.Id.ToString());

            Log.TraceInformation("[Execute]>>");

            return Ok(result);
        }
    }
}
