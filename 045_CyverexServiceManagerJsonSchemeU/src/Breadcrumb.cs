/*
 * Empty UI item type for a breadcrumb, with no configurable properties of its own.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;

namespace Cyverex.ServiceManager.JsonScheme.UserControls;

public class Breadcrumb : UIItem
{
}
