/*
 * Specializes a runtime notification rule for job rules bound to one job. When the rule names a
 * job, the constructor appends a sourceRuleId equality clause to the condition filter, and
 * IsApplied rejects job records belonging to another job before applying the base type and
 * property checks.
 */
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Microsoft.OData.Edm;
using static Cyverex.ServiceManager.Provider.Contracts.Extensions.PathExtension;

namespace Cyverex.ServiceManager.Alerting
{
    internal class RuntimeJobNotificationRule : RuntimeNotificationRule
    {
        private readonly IEdmEntityType jobType;
        private readonly IEdmEntityType jobRecordType;
        private readonly string sourceRuleId;

        internal RuntimeJobNotificationRule(ISchema schema, jobNotificationRule rule, string filter) : base(schema, rule, filter)
        {
            jobType = schema.GetEntityType("cyverex.graph.job");
            jobRecordType = schema.GetEntityType("cyverex.graph.jobRecord");
            if (!string.IsNullOrEmpty(rule.jobId))
            {
                sourceRuleId = rule.jobId;
                // Single quotes are doubled for the OData literal. With filter "status eq
                // 'failed'" and job id "j'1", the result is "status eq 'failed' and (sourceRuleId
                // eq 'j''1')".
                var sourceRuleIdLiteral = sourceRuleId.Replace("'", "''");
                if (string.IsNullOrEmpty(ConditionFilter))
                {
                    ConditionFilter = $"{nameof(Schema.Contracts.Models.Jobs.executionRecord.sourceRuleId)} eq '{sourceRuleIdLiteral}'";
                }
                else
                {
                    ConditionFilter = $"{ConditionFilter} and ({nameof(Schema.Contracts.Models.Jobs.executionRecord.sourceRuleId)} eq '{sourceRuleIdLiteral}')";
                }
            }
        }

        public override string ToString()
        {
            return Name + " Filter: " + ConditionFilter;
        }

        /// <summary>
        /// The job check applies only when the rule names a job and the target is a job record
        /// type. Other targets go straight to the base check.
        /// </summary>
        internal override bool IsApplied(IRequestPath path, IEdmEntityType targetType, GraphObject entity, IEnumerable<string> affectedProps)
        {

            if (!string.IsNullOrEmpty(sourceRuleId) && targetType.IsOrInheritsFrom(jobRecordType))
            {
                // The record's own sourceRuleId takes precedence. The last job key in the request
                // path is used only when the entity is null or lacks that property.
                var ruleId = entity?.Get<string>(nameof(Schema.Contracts.Models.Jobs.executionRecord.sourceRuleId));
                if (ruleId == null)
                    ruleId = path.LastKeyByType(jobType);
                // If no job id can be found at all, the record is not rejected here.
                if (!(string.IsNullOrEmpty(ruleId) || ruleId.IsIdEqual(sourceRuleId)))
                {
                    return false;
                }
            }
            return base.IsApplied(path, targetType, entity, affectedProps);
        }
    }
}
