/*
 * A webRule action with setting groups, command lists for each stage, related rules, and a
 * contained ResultSet of queryResult rows.
 */
using System.Collections.Generic;
using Microsoft.AspNet.OData.Builder;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class webAction : webRule
    {
        public IEnumerable<settingValue> QuerySettings { get; set; }
        public IEnumerable<settingValue> ActionSettings { get; set; }
        public IEnumerable<settingValue> OutputSettings { get; set; }

        public IEnumerable<command> PreCommands { get; set; }
        public IEnumerable<command> QueryCommands { get; set; }
        public IEnumerable<command> ActionCommands { get; set; }
        public IEnumerable<command> PostCommands { get; set; }
        public IEnumerable<command> RelatedRulesToRun { get; set; }

        /// <summary>
        /// [Contained] nests the result rows under the action instead of giving them an entity set
        /// of their own.
        /// </summary>
        [Contained]
        public ICollection<queryResult> ResultSet { get; }
    }
}
