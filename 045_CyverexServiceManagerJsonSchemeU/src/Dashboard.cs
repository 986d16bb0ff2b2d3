using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;

namespace Cyverex.ServiceManager.JsonScheme.UserControls;

/// <summary>
/// Dashboard scheme for the application
/// </summary>
public class Dashboard : Scheme
{
}
