/*
 * Contract that asynchronously returns the navigation tree as an array of links.
 */
using Cyverex.ServiceManager.JsonScheme.UserControls.Navigation;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.JsonScheme.Logic.Navigation;

public interface INavigationTreeService
{
    Task<NavLink[]> GetAsync();
}
