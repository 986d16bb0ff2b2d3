/*
 * String constants used to address parts of the client: a folder name, three wizard paths built
 * from it, and three button identifiers. Each wizard path is the folder name, a slash and the
 * wizard's own member name; for example, NewManagedTenantWizard yields
 * "Configuration/NewManagedTenantWizard". Renaming a member therefore changes the path it
 * produces.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Themes;
using Cyverex.ServiceManager.JsonScheme.UserControls;

namespace Cyverex.ServiceManager.JsonScheme.Schemes
{
    public sealed class ClientFolders
    {
        public const string Configuration = nameof(Configuration);
    }

    public sealed class ClientWizards
    {
        public static readonly string NewManagedTenantWizard = $"{ClientFolders.Configuration}/{nameof(NewManagedTenantWizard)}";
        public static readonly string NewManagedDomainWizard = $"{ClientFolders.Configuration}/{nameof(NewManagedDomainWizard)}";
        public static readonly string NewManagedPartitionWizard = $"{ClientFolders.Configuration}/{nameof(NewManagedPartitionWizard)}";
    }

    public sealed class CommonButtons
    {
        public static readonly string Add = "add";
        public static readonly string ViewAll = "viewAll";
        public static readonly string Refresh = "refresh";
    }
}
