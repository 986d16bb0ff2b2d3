/*
 * Restore-time agent settings: the root path where backups are mounted and a dsrmAdminLogon value.
 * The type tag is set through SetObjectType.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class agentRestoreSettings : GraphObject
    {
        public agentRestoreSettings()
        {
            this.SetObjectType("cyverex.graph.agentRestoreSettings");
        }

        public string mountBackupRootPath
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public dsrmAdminLogon dsrmAdminLogon
        {
            get { return GetMember<dsrmAdminLogon>(); }
            set { SetMember(value); }
        }
    }
}
