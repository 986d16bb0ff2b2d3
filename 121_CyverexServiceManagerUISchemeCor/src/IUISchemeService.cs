/*
 * Entry point that returns, for a given context, either the scheme map or a single action, both
 * asynchronously.
 */
using Cyverex.ServiceManager.UIScheme.Core.Actions;

namespace Cyverex.ServiceManager.UIScheme.Core;

public interface IUISchemeService
{
    Task<UISchemeMap> GetAsync(IUISchemeContext context);

    Task<UIAction> GetAction(IUISchemeContext context);
}
