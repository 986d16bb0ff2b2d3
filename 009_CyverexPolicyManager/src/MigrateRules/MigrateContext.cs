/*
 * Holds what migrators share: the RuleManager through which cache file paths are found, the output
 * base commands and a base form Id.
 */
using System.Collections.Generic;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager.MigrateRules
{
    public class MigrateContext
    {
        internal RuleManager RuleManager { get; set; }
        public List<CmdLetCommand> OutputBaseCommands { get; set; }
        public string BaseFormId { get; set; }       
    }       
}
