using Cyverex.ServiceManager.JsonScheme.Contracts.Base;

namespace Cyverex.ServiceManager.JsonScheme.UserControls;

/// <summary>
/// Page content frame to present the content of a page
/// </summary>
public class PageContent : UIItem
{
}
