using System;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Contracts.Annotations
{
    /// <summary>
    /// The admin unit, web query and web action whose attribute policies give a web action's effective annotations.
    /// </summary>
    public class EffectiveAnnotationsContext
    {
        public string AdminUnitId { get; set; }
        public string AdminUnitAlternateName { get; set; }
        public Guid WebQueryId { get; set; }
        public PSQueryPolicyRule WebQuery { get; set; }
        public Guid WebActionId { get; set; }
        public PSQueryPolicyRule WebAction { get; set; }
        public AttributePolicyHolder AttributePolicies { get; set; }
        /// <summary>
        /// The objects the web action is to run on; a single one gives the defaults from its current values.
        /// </summary>
        public System.Collections.Generic.List<string> SelectedObjectIds { get; set; }
    }
}
