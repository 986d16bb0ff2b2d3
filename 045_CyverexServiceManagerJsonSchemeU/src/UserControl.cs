using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Contracts.Layout;
using System.Runtime.Serialization;
using Cyverex.ServiceManager.JsonScheme.UserControls.Alerts;
using Cyverex.ServiceManager.JsonScheme.UserControls.Navigation;

namespace Cyverex.ServiceManager.JsonScheme.UserControls;

/// <summary>
/// Base class for all JsonScheme custom controls
/// </summary>
[KnownType(typeof(StaticAlerts))]
[KnownType(typeof(AlertPanel))]
[KnownType(typeof(Nav))]
[KnownType(typeof(MessageCarousel))]
[KnownType(typeof(ComponentStatus))]
public class UserControl : UIItem
{
    /// <summary>
    /// Base constructor for all JsonScheme custom controls
    /// </summary>
    public UserControl()
    {
    }
}
