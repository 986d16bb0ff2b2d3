namespace Cyverex.ServiceManager.JsonScheme.Contracts.Layout;

/// <summary>
/// In this type every items are in separated row.
/// </summary>
public class RowLayout : LayoutItem
{
            
}
