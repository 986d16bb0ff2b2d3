/*
 * Holds one role's access data in a JSON-serializable shape: identity, role type, allowed
 * extensions and rule IDs, per-rule restrictions, scoped rules, scope records and attribute
 * policies.
 */
using System;
using System.Collections.Generic;
using Cyverex.PolicyManager.Common;
using Newtonsoft.Json;
using System.Security.Principal;
using Cyverex.PolicyManager.Common.Security;
using AttrPolicyHelper = Cyverex.PolicyManager.Common.AttrPolicyHelper;

namespace Cyverex.PolicyManager.AccessCheck
{
    public partial class RolesAccessList
    {
        /// <summary>
        /// Newtonsoft skips this property both ways, so it is never written to JSON and stays null
        /// after deserialization.
        /// </summary>
        [JsonIgnore]
        public IdentityReference Identity { get; set; }

        public Guid O365Identity { get; set; }
        public RoleTypeEnum RoleType { get; set; }

        public HashSet<string> AllowedExtensions { get; set; }

        public HashSet<Guid> AllowedRules { get; set; }

        /// <summary>
        /// Keyed by rule GUID, so each rule has at most one restriction entry.
        /// </summary>
        public Dictionary<Guid, RulesRestrcitions> AllowedRulesRestrcitions { get; set; }

        public List<ScopedAllowedRules> ScopedAllowedRulesList { get; set; }

        public List<AttrPolicyHelper.ScopeActionInfo> ScopeRecordsInfo { get; set; }

        public AttributePolicyHolder AttributePolicies { get; set; }
    }
    }
