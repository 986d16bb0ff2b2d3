/*
 * Office statistics shape: integer counts keyed by license name, plus a Total and a Tenant string,
 * all set from outside.
 */
using System.Collections.Generic;

namespace Cyverex.PolicyManagerUI.Dialogs.EnvironmentStatistics
{
    public class EnvDataFormatOffice
    {
        public Dictionary<string, int> Licenses { get; set; }
        public int Total { get; set; }
        public string Tenant { get; set; }
    }
}
