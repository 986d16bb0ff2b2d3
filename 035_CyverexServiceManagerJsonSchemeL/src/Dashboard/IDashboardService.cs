/*
 * Contract for dashboard schemes: one dashboard built with a saved grid layout, or all widgets.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.Layout;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.JsonScheme.Logic.Dashboard;

public interface IDashboardService
{
    Task<object> GetAsync(string dashboard, GridLayout savedLayout);
    Task<object> GetAllWidgetsAsync();
}
