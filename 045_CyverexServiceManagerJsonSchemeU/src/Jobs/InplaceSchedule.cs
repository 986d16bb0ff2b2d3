using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

namespace Cyverex.ServiceManager.JsonScheme.UserControls.Jobs;

/// <summary>
/// Inplace schedule dialog definition that will be represented in the UI
/// </summary>
public class InplaceSchedule : FormField
{
}
