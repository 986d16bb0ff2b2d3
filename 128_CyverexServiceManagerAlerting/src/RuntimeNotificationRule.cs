/*
 * Runtime form of a notification rule, built from the stored rule, the schema and a condition
 * filter. It keeps the target type hierarchy as a set and decides through IsApplied whether a
 * change to an entity should be evaluated against the rule.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Alerting
{
    internal class RuntimeNotificationRule
    {
        internal RuntimeNotificationRule(ISchema schema, notificationRule rule, string filter)
        {
            RuleId = rule.GetId();
            Name = rule.GetName();
            Rule = rule;
            CreateAlert = rule.createAlert;
            // Includes the hierarchy the schema returns for the rule's target type, so entities of
            // those types match by set lookup.
            TargetTypes = schema.GetTypeHierarchy(schema.GetEntityType(rule.targetType), true).OfType<IEdmEntityType>().ToHashSet();
            ConditionFilter = filter;
        }
        internal string RuleId { get; }
        internal string Name { get; }
        internal bool CreateAlert { get; }
        internal HashSet<IEdmEntityType> TargetTypes { get; }
        /// <summary>
        /// Settable so that derived rules, such as job rules, can append clauses after base
        /// construction.
        /// </summary>
        internal string ConditionFilter { get; set; }
        internal HashSet<string> ConditionProps { get; set; }
        internal bool RuntimeQuerySupported { get; set; }
        internal IQueryOptions QueryOptions { get; set; }
        internal notificationRule Rule { get; set; }

        public override string ToString()
        {
            return Name + " Filter: " + ConditionFilter;
        }

        /// <summary>
        /// A type outside TargetTypes never applies. When the changed properties are unknown or the
        /// rule has no condition properties, any change applies. Otherwise at least one changed
        /// property must be a condition property; e.g. ConditionProps {status} and changes {name}
        /// give false.
        /// </summary>
        internal virtual bool IsApplied(IRequestPath path, IEdmEntityType targetType, GraphObject entity, IEnumerable<string> affectedProps)
        {
            if (TargetTypes?.Contains(targetType) != true)
                return false;
            if(affectedProps == null || ConditionProps?.Any() != true)
                return true;
            return affectedProps.Any(ap => ConditionProps.Contains(ap));
        }
    }
}
