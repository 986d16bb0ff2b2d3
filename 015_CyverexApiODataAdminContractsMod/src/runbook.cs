/*
 * A baseRuleType with query settings and commands, related rules, and contained PostRules typed as
 * the base rule type, so any rule subtype can appear there.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNet.OData.Builder;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class runbook : baseRuleType
    {
        public IEnumerable<idValuePair> QuerySettings { get; set; }
        public IEnumerable<command> QueryCommands { get; set; }
        public IEnumerable<command> RelatedRulesToRun { get; set; }
        [Contained]
        public IQueryable<baseRuleType> PostRules { get; set; }
    }
}
