/*
 * backupActionConfig subtype with no extra members; every backup setting is inherited and only the
 * graph type name differs.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    [DisplayName("Backup")]
    public class groupPolicyBackupActionConfig : backupActionConfig
    {
        public groupPolicyBackupActionConfig() { objectType = "cyverex.graph.groupPolicyBackupActionConfig"; }
    }
}
