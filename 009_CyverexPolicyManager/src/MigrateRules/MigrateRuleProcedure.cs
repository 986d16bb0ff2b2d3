using System.Collections.Generic;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager.MigrateRules
{
    /// <summary>
    /// A mapped conversion of an old template's rule into the new template's rule
    /// (the MigrationsProcedures methods); true when the rule was migrated.
    /// </summary>
    internal delegate bool MigrateRuleProcedure(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors);
}
