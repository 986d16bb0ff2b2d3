/*
 * A baseRuleType with query and output settings as id-value pairs, and query and post command
 * lists.
 */
using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class postRule : baseRuleType
    {
        public IEnumerable<idValuePair> QuerySettings { get; set; }
        public IEnumerable<idValuePair> OutputSettings { get; set; }
        public IEnumerable<command> QueryCommands { get; set; }
        public IEnumerable<command> PostCommands { get; set; }
    }
}
