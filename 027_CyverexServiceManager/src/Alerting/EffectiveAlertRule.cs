/*
 * Carries the resolved form of an alert rule. It holds the rule's filter, target path and type,
 * optional script, query options and runtime-filtering flags, and the underlying rule object. This
 * is the shape IAlertRulesService returns.
 */
using Cyverex.ServiceManager.Provider.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Scripting;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Alerting
{
    public class EffectiveAlertRule
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Filter { get; set; }

        public string Path { get; set; }
        public string ObjectType { get; set; }
        public script Script { get; set; }
        public IEdmEntityType TargetType { get; set; }
        /// <summary>
        /// These are property names, in contrast to NestedTypes, which holds property/value pairs.
        /// </summary>
        public IEnumerable<string> FilterProps { get; set; }
        public IQueryOptions QueryOptions { get; set; }
        public bool RuntimeFilterSupported { get; set; }
        public List<FilterPropValue> NestedTypes { get; set; }
        public bool Synchronous { get; set; }
        public alertRuleRuntimeFiltering FilterKind { get; set; }
        public objectCategory[] Categories { get; set; }
        public GraphObject Rule { get; set; }

        /// <summary>
        /// Flags a risk rule, set independently of Categories.
        /// </summary>
        public bool IsRisk { get; set; }

        /// <summary>
        /// For example, Name "Disk" and Filter "size gt 5" give "Disk Filter: size gt 5". A null
        /// Filter concatenates as empty, giving "Disk Filter: ".
        /// </summary>
        public override string ToString()
        {
            return Name + " Filter: " + Filter;
        }
    }
}
