using Cyverex.ServiceManager.JsonScheme.Contracts.Base;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Utilities;

/// <summary>
/// This type of UIItem breaks UIcontainter
/// </summary>
public class Separator : UIItem
{

}
