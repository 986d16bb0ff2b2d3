using Cyverex.ServiceManager.UIScheme.Core;

namespace Cyverex.ServiceManager.UIScheme
{
    /// <summary>
    /// The scheme service of the admin front end, registered apart from the general one.
    /// </summary>
    public interface IAdminUISchemeService : IUISchemeService
    {
    }
}
