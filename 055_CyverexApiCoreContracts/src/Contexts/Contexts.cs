using System;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Contracts.Contexts
{
    /// <summary>
    /// A rule or admin unit looked up by id or, without one, by name.
    /// </summary>
    public class RuleLookupKey
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A web query and one of its web actions, each by id or name.
    /// </summary>
    public class WebRuleContext
    {
        public Guid? QueryId { get; set; }
        public string QueryName { get; set; }
        public Guid? ActionId { get; set; }
        public string ActionName { get; set; }
    }

    /// <summary>
    /// The rule an attribute of a web query is built from.
    /// </summary>
    public class RuleAttributeContext
    {
        public PSQueryPolicyRule Rule { get; set; }
    }

    /// <summary>
    /// The admin unit an attribute of an admin unit is built from.
    /// </summary>
    public class AdminUnitAttributeContext
    {
        public AdminUnitWebQuery AdminUnit { get; set; }
    }
}
